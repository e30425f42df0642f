using System.Collections.ObjectModel;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>The tile set templates, kept machine-wide (saved when the list or a template changes).</summary>
    public interface ITileSetTemplatesSettings
    {
        ObservableCollection<TileSetTemplate> Templates { get; }
    }
}
