// Stands in for the maker's length unit enumeration (Rendario.Types.LinearUnit).
namespace Rendario.Types
{
    public enum LinearUnit
    {
        Meters,
        Millimeters,
        Micrometers,
        Nanometers
    }
}
