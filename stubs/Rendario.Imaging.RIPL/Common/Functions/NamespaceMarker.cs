// Stands in for the maker's namespace Rendario.Common.Functions, which src imports but takes nothing from;
// a namespace exists only while it holds a type.
namespace Rendario.Common.Functions
{
    internal static class NamespaceMarker
    {
    }
}
