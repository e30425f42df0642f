namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>A plug-in's item in the layer group editor's toolbar.</summary>
    public interface ILayerGroupToolbarControl
    {
        bool CanServe(ILayerGroup layerGroup);

        object Control { get; }
    }
}
