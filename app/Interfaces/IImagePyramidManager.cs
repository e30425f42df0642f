using System;
using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>
    /// Keeps the image pyramids (images at several resolutions on disk) of the project's layers:
    /// builds them from imported images and, in a queue, from the tiles of tile layers.
    /// </summary>
    public interface IImagePyramidManager : IImagePyramidProvider
    {
        /// <summary>Raised when several pyramid updates in a row failed.</summary>
        event EventHandler ImagePyramidSuccessiveErrors;

        /// <summary>True while queued pyramid updates are being worked off.</summary>
        event EventHandler<EventArgs<bool>> IsBusyChanged;

        /// <summary>A creator (not yet run) that builds the pyramid of <paramref name="layer"/> from an image file.</summary>
        IImagePyramidCreator CreatePyramidFromImage(string fileName, ImagePyramidLayer layer);

        /// <summary>A creator (not yet run) that builds the pyramid of a ".raw" large image layer.</summary>
        IImagePyramidCreator CreatePyramidFromLargeImage(LargeImageLayer layer);

        /// <summary>The pyramid of the layer <paramref name="layerGuid"/> in the current project, or null.</summary>
        ImagePyramid Get(Guid layerGuid);

        /// <summary>Opens the pyramid copied into the project for <paramref name="layer"/>.</summary>
        ImagePyramid ImportPyramid(ImagePyramidLayer layer);

        /// <summary>The pyramid folder (HD view) that <paramref name="path"/> is or lies in, or null.</summary>
        string GetPyramidLocationFromFilePath(string path);

        /// <summary>A copier (not yet run) of the HD view at <paramref name="sourceDir"/> into the project for <paramref name="layer"/>.</summary>
        IPyramidFilesCopier PrepareCopyPyramidFiles(string sourceDir, ImagePyramidLayer layer);

        /// <summary>Drops the queued updates of <paramref name="layer"/>.</summary>
        void StopQueuedPyramidUpdates(TileLayer layer);

        /// <summary>What the display may do with the layer's image, or null for an unknown layer.</summary>
        IImagePyramidAttributes GetPyramidAttributes(Guid layerGuid);
    }
}
