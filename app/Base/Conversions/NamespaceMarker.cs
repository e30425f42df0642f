namespace Rendario.Applications.Perseus.Base.Conversions
{
    // ViewerControlViewModelBase imports this namespace and uses no type from it (its Matrix
    // helpers come from Rendario.Applications.Common); a namespace exists for a referencing
    // assembly only while it holds a type.
    internal static class NamespaceMarker
    {
    }
}
