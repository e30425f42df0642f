/*
 * Wraps a tile layer manager for a list, showing the manager's display name as its text.
 */
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class TileLayerManagerItem
    {
        public ITileLayerManager TileLayerManager
        {
            get;
            private set;
        }

        public TileLayerManagerItem(ITileLayerManager manager)
        {
            TileLayerManager = manager;
        }

        public override string ToString()
        {
            return TileLayerManager.DisplayName;
        }
    }
}
