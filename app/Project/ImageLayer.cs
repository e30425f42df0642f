namespace Rendario.Applications.Perseus.Project
{
    /// <summary>A plain image file shown as a layer.</summary>
    public class ImageLayer : ImageLayerBase
    {
        public ImageLayer()
        {
        }

        public ImageLayer(string displayName, string fileName)
        {
            DisplayName = displayName;
            FileName = fileName;
        }
    }
}
