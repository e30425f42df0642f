namespace Rendario.Applications.Perseus.Interfaces
{
    public interface ITileLayerSettings
    {
        /// <summary>New tile sets follow the viewer rotation with scan rotation rather than stage rotation.</summary>
        bool PreferScanRotationForCreate { get; set; }
    }
}
