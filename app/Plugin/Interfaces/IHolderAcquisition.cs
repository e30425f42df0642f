namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>Images a sample holder's fiducials for holder alignment.</summary>
    public interface IHolderAcquisition
    {
        bool CanAlign { get; }

        /// <summary>Takes one image at the current stage position.</summary>
        Rendario.RawImage AcquireImage();
    }
}
