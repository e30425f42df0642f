namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>A plug-in's panel in the layer group editor.</summary>
    public interface IGroupLayerEditControl
    {
        bool CanServe(ILayerGroup layerGroup);
    }
}
