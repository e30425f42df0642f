using System.Collections.Generic;
using System.Collections.ObjectModel;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ViewModels
{
    /// <summary>
    /// This class contains the information that is bound to the - which layer (top layer is default) do you want to align question.
    /// </summary>
    public class AlignmentQuestionViewModel : ViewModelBase
    {
        /// <summary>
        /// Default ctor.
        /// </summary>
        public AlignmentQuestionViewModel()
        {
            // The collection instance never changes after construction, so bindings to it stay
            // valid; the Set and Clear methods only change its contents.
            TileLayers = new ObservableCollection<TileLayer>();
        }

        /// <summary>
        /// Clears the list of tile layers.
        /// </summary>
        public void ClearTileLayers()
        {
            TileLayers.Clear();
        }

        /// <summary>
        /// Add a tile layer to the list.
        /// </summary>
        public void AddTileLayer(TileLayer tileLayer)
        {
            TileLayers.Add(tileLayer);
        }

        /// <summary>
        /// Set the list of tile layers.
        /// </summary>
        public void SetTileLayers(IEnumerable<TileLayer> tileLayers)
        {
            // Contents are replaced in place rather than assigning a new collection, so bound
            // views keep the same instance and only see reset and add notifications.
            TileLayers.Clear();
            foreach (TileLayer tileLayer in tileLayers)
            {
                TileLayers.Add(tileLayer);
            }
        }

        /// <summary>
        /// Gets the list of TileLayers.
        /// </summary>
        public ObservableCollection<TileLayer> TileLayers { get; private set; }

        /// <summary>
        /// Gets or sets the result of the question.
        /// </summary>
        public AlignmentQuestionResult Result { get; set; }
    }
}
