// Stands in for the maker's namespace Rendario.Common.Utils, which src imports but takes nothing from;
// a namespace exists only while it holds a type.
namespace Rendario.Common.Utils
{
    internal static class NamespaceMarker
    {
    }
}
