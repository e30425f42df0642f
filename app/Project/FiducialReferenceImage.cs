namespace Rendario.Applications.Perseus.Project
{
    /// <summary>The shipped picture of a fiducial mark that acquisitions are matched against.</summary>
    public class FiducialReferenceImage
    {
        public FiducialReferenceImage(string filePath, double pixelSizeMeters)
        {
            FilePath = filePath;
            PixelSizeWidth = Rendario.Applications.Perseus.Base.Types.Length.FromMeters(pixelSizeMeters);
        }

        public string FilePath { get; }

        /// <summary>Metres per pixel.</summary>
        public Rendario.Applications.Perseus.Base.Types.Length PixelSizeWidth { get; }
    }
}
