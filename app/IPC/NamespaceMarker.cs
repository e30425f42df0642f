namespace Rendario.Applications.Perseus.IPC
{
    // HolderLayerViewModel imports this namespace and uses no type from it; a namespace exists for
    // a referencing assembly only while it holds a type.
    internal static class NamespaceMarker
    {
    }
}
