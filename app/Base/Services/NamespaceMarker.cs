namespace Rendario.Applications.Perseus.Base.Services
{
    // src imports this namespace (AnnotationViewModel) but uses no type from it; a namespace
    // exists for a referencing assembly only while it holds a type.
    internal static class NamespaceMarker
    {
    }
}
