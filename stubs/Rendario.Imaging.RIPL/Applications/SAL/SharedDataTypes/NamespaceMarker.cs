// Stands in for the maker's stage-abstraction shared data types namespace (Rendario.Applications.SAL.SharedDataTypes),
// which src imports but takes nothing from; a namespace exists only while it holds a type.
namespace Rendario.Applications.SAL.SharedDataTypes
{
    internal static class NamespaceMarker
    {
    }
}
