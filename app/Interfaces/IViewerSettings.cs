using System.ComponentModel;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>Viewer options; PropertyChanged names the changed setting.</summary>
    public interface IViewerSettings : INotifyPropertyChanged
    {
        /// <summary>Converts implicitly to and from System.Windows.Media.Color.</summary>
        ArgbColor CursorColor { get; set; }
        /// <summary>Scan rotation shown as 0..360 instead of -180..180.</summary>
        bool Use360ScanRotationFormat { get; set; }
        bool AnimatePanAndZoom { get; set; }
    }
}
