// Stands in for the maker's namespace Rendario.Common.Quantities.Extensions, which src imports but takes nothing from;
// a namespace exists only while it holds a type.
namespace Rendario.Common.Quantities.Extensions
{
    internal static class NamespaceMarker
    {
    }
}
