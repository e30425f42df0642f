namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>The advanced tab of the tile set panel.</summary>
    public interface IAdvancedAcquisitionParametersControl : ITileLayerControl
    {
    }
}
