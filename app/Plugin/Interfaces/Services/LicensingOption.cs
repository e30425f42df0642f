/*
 * Names the features that ILicenseManager.IsLicensed checks.
 */
namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>The features a licence can enable.</summary>
    public enum LicensingOption
    {
        /// <summary>
        /// Values are implicit, counting up from 0 in this order, so inserting or reordering
        /// members changes their numbers.
        /// </summary>
        Perseus,
        Premium,
        Alignment,
        AdvancedTiling,
        AllHolders,
        ColorCorrelation,
        ExternalCameraControl,
        FesiAnnotationLayers,
        ImportImages,
        Md,
        MosaicScan,
        PointsMode,
        ShowHolderAlignment,
        SiteScan,
        Stitching,
        StitchingJob,
        StitchingManager,
        TileGridOperations,
    }
}
