namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>An item of the tile set panel's toolbar.</summary>
    public interface ITileLayerToolbarControl : ITileLayerControl
    {
    }
}
