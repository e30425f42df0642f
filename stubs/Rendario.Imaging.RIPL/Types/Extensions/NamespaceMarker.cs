// Stands in for the maker's namespace Rendario.Types.Extensions, which src imports but takes nothing from;
// a namespace exists only while it holds a type.
namespace Rendario.Types.Extensions
{
    internal static class NamespaceMarker
    {
    }
}
