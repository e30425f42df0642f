namespace Rendario.Applications.Perseus.Project
{
    /// <summary>Image file formats for stitched and exported images.</summary>
    public enum ImageFormat
    {
        Invalid,
        Unknown,
        Tiff,
        OMETiff,
        TiledTiff,
        HdView,
        Raw
    }
}
