using System.Collections.ObjectModel;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>A layer that holds other layers.</summary>
    public interface ILayerGroup : ILayer
    {
        ObservableCollection<ILayer> Layers { get; }
    }
}
