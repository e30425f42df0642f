// Stands in for the maker's shared view-model namespace (Rendario.Applications.Common.ViewModels),
// which src imports but takes nothing from; a namespace exists only while it holds a type.
namespace Rendario.Applications.Common.ViewModels
{
    internal static class NamespaceMarker
    {
    }
}
