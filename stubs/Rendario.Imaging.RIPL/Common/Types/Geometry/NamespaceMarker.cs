// Stands in for the maker's namespace Rendario.Common.Types.Geometry, which src imports but takes nothing from;
// a namespace exists only while it holds a type.
namespace Rendario.Common.Types.Geometry
{
    internal static class NamespaceMarker
    {
    }
}
