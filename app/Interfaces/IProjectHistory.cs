using System.Collections.ObjectModel;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>The projects opened or created on this machine, the latest first.</summary>
    public interface IProjectHistory
    {
        ObservableCollection<ProjectInfo> Projects { get; }
    }
}
