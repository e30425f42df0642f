// Stands in for the maker's SI prefix enumeration (Rendario.Common.Types.SIPrefix).
namespace Rendario.Common.Types
{
    /// <summary>An SI prefix; the value is the power of ten. Callers spell "no prefix" both ways.</summary>
    public enum SIPrefix
    {
        none = 0,
        None = 0,
        Kilo = 3,
        Milli = -3,
        Micro = -6,
        Nano = -9
    }
}
