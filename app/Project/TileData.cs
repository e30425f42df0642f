using System.ComponentModel;
using System.Globalization;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>One tile of a tile layer's grid and its acquisition state.</summary>
    public class TileData : INotifyPropertyChanged
    {
        private bool acquired;
        private bool queued = true;
        private bool isSelected;

        public TileData(TileLayer tileLayer, int column, int row)
        {
            TileLayer = tileLayer;
            Column = column;
            Row = row;
            RegistrationDetails = new TileRegistrationDetails(this);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public TileLayer TileLayer { get; internal set; }

        public int Column { get; internal set; }

        public int Row { get; internal set; }

        /// <summary>The tile's images exist.</summary>
        public bool Acquired
        {
            get { return acquired; }
            set { Set(ref acquired, value, "Acquired"); }
        }

        /// <summary>The tile is to be acquired by the next acquisition.</summary>
        public bool Queued
        {
            get { return queued; }
            set { Set(ref queued, value, "Queued"); }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set { Set(ref isSelected, value, "IsSelected"); }
        }

        public TileRegistrationDetails RegistrationDetails { get; }

        /// <summary>
        /// The file name of one image of this tile, e.g. "Tile_001-002-003_2-000.tif" for column 1,
        /// row 2, plane 3, channel 2, time frame 0. The channel is the single character at index 17.
        /// </summary>
        public string GetImageFilename(int channel, int plane, int timeFrame)
        {
            return string.Format(CultureInfo.InvariantCulture, "Tile_{0:000}-{1:000}-{2:000}_{3}-{4:000}.tif", Column, Row, plane, channel, timeFrame);
        }

        internal void Set<T>(ref T field, T value, string name)
        {
            if (Equals(field, value))
                return;
            field = value;
            OnPropertyChanged(name);
        }

        internal void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            TileLayer?.OnTilePropertyChanged(this, name);
        }

        /// <summary>Sets the state without raising events (used while loading).</summary>
        internal void Load(bool acquired, bool queued, bool registered)
        {
            this.acquired = acquired;
            this.queued = queued;
            RegistrationDetails.Load(registered);
        }
    }
}
