using System;
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>A property of a selected tile changed.</summary>
    public class TilePropertyChangedEventArgs : EventArgs
    {
        public TilePropertyChangedEventArgs(TileData tileData, string propertyName)
        {
            TileData = tileData;
            PropertyName = propertyName;
        }

        public TileData TileData { get; }

        public string PropertyName { get; }
    }

    /// <summary>A property of a tile changed (raised for every tile of a layer).</summary>
    public class TileChangedEventArgs : EventArgs
    {
        public TileChangedEventArgs(TileData tileData, string propertyName)
        {
            TileData = tileData;
            PropertyName = propertyName;
        }

        public TileData TileData { get; }

        public string PropertyName { get; }
    }

    /// <summary>A property of a tile layer changed.</summary>
    public class TileLayerChangedEventArgs : EventArgs
    {
        public TileLayerChangedEventArgs(TileLayer tileLayer, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            TileLayer = tileLayer;
            PropertyChangedEventArgs = propertyChangedEventArgs;
        }

        public TileLayer TileLayer { get; }

        public PropertyChangedEventArgs PropertyChangedEventArgs { get; }
    }
}
