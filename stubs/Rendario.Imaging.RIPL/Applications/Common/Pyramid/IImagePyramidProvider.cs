// Stands in for the maker's pyramid source contract (Rendario.Applications.Common.Pyramid).
using System;

namespace Rendario.Applications.Common.Pyramid
{
    /// <summary>Something that serves image pyramids and says when one of them changed.</summary>
    public interface IImagePyramidProvider
    {
        event EventHandler<ImageChangedEventArgs> ImageChanged;
    }

    public class ImageChangedEventArgs : EventArgs
    {
        public ImageChangedEventArgs(Guid imageId)
        {
            ImageId = imageId;
        }

        public Guid ImageId { get; }
    }
}
