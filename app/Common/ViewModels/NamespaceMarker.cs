namespace Rendario.Applications.Perseus.Common.ViewModels
{
    // src imports this namespace in several view models but uses no type from it; a namespace
    // exists for a referencing assembly only while it holds a type.
    internal static class NamespaceMarker
    {
    }
}
