namespace Rendario.Applications.Perseus.Common.ViewModels.Utility
{
    // Imported by ChannelCorrelationViewModel, which uses no type from it.
    internal static class NamespaceMarker
    {
    }
}
