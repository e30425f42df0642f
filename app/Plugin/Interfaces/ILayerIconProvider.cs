namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    public interface ILayerIconProvider
    {
        /// <summary>A pack URI of the icon to show for <paramref name="layer"/>, or null for the default icon.</summary>
        string GetIconResourceString(IPluginLayer layer);
    }
}
