namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>The basic tab of the tile set panel.</summary>
    public interface ITileLayerEditControl : ITileLayerControl
    {
    }
}
