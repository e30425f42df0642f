// Rendario.Applications.Perseus.Plugin.Interfaces.ILayer is a namespace, not a type: src aliases
// the name (LayerControlViewModel.cs:14) but never uses it, and an interface of that name would make
// every bare ILayer ambiguous beside Project.ILayer. The plug-in layer adapter is IPluginLayer.
namespace Rendario.Applications.Perseus.Plugin.Interfaces.ILayer
{
    internal static class NamespaceMarker
    {
    }
}
