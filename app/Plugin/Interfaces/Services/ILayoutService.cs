using System.ComponentModel;

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>
    /// The main window's layouts. A layout is entered with <see cref="ProceedToLayout"/> and left
    /// with <see cref="ReturnFromLayout"/>, which goes back to the layout that was shown before.
    /// Raises PropertyChanged("ActualLayout") when the shown layout changes.
    /// </summary>
    public interface ILayoutService : INotifyPropertyChanged
    {
        WindowLayout ActualLayout { get; }
        WindowLayout MainLayout { get; }
        WindowLayout FineAlignmentLayout { get; }
        WindowLayout ZStackViewerLayout { get; }
        WindowLayout LiveImagingLayout { get; }

        /// <summary>True while the shown layout allows closing or changing the project.</summary>
        bool CanChangeProject { get; }

        void ProceedToLayout(WindowLayout layout);
        void ReturnFromLayout(WindowLayout layout);
    }
}
