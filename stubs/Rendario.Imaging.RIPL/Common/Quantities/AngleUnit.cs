// Stands in for the maker's angle unit enumeration (Rendario.Common.Quantities.AngleUnit).
namespace Rendario.Common.Quantities
{
    /// <summary>Angle units; callers spell degrees both "Degree" and "Degrees".</summary>
    public enum AngleUnit
    {
        Radians = 0,
        Degrees = 1,
        Degree = 1
    }
}
