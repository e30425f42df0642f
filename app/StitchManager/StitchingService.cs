using System;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>
    /// Lets plug-ins ask whether a tile layer can be stitched now and start its stitching; the
    /// tile set panel answers both requests.
    /// </summary>
    public class StitchingService
    {
        public event EventHandler<InitiateStitchingEventArgs> InitiateStitchingRequest;

        public event EventHandler<IsReadyToStitchEventArgs> IsReadyToStitchRequest;

        /// <summary>False when nobody answers.</summary>
        public bool IsReadyToStitch(TileLayer tileLayer)
        {
            var e = new IsReadyToStitchEventArgs(tileLayer);
            IsReadyToStitchRequest?.Invoke(this, e);
            return e.IsReadyToStitch;
        }

        public void InitiateStitching(TileLayer tileLayer)
        {
            InitiateStitchingRequest?.Invoke(this, new InitiateStitchingEventArgs(tileLayer));
        }
    }

    public class InitiateStitchingEventArgs : EventArgs
    {
        public InitiateStitchingEventArgs(TileLayer tileLayer)
        {
            TileLayer = tileLayer;
        }

        public TileLayer TileLayer { get; }
    }

    public class IsReadyToStitchEventArgs : EventArgs
    {
        public IsReadyToStitchEventArgs(TileLayer tileLayer)
        {
            TileLayer = tileLayer;
        }

        public TileLayer TileLayer { get; }

        /// <summary>The answer, set by the handler.</summary>
        public bool IsReadyToStitch { get; set; }
    }
}
