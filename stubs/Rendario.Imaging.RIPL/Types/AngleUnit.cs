// Stands in for the maker's angle unit enumeration (Rendario.Types.AngleUnit).
namespace Rendario.Types
{
    public enum AngleUnit
    {
        Radians,
        Degrees
    }
}
