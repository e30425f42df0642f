using System;
using Rendario.Applications.Perseus.Project;
using Rendario.Stitching.Types;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>Registers the tiles of tile layers and keeps each layer's stitching data.</summary>
    public interface IStitchManager
    {
        /// <summary>Raised when the registration failed several times in a row.</summary>
        event EventHandler RegistrationSuccessiveErrors;

        /// <summary>
        /// The layer's stitching data, one store shared by all callers; read from the project, or
        /// (with <paramref name="create"/>) registered from the tile images when none is stored.
        /// </summary>
        StitchingDataStore GetStitchingDataStore(TileLayer tileLayer, string projectDir, bool create);

        void SaveStitchingDataStore(StitchingDataStore store, TileLayer tileLayer, string projectDir);

        /// <summary>Takes the (edited) registrations as reviewed: every acquired tile counts as placed; saves them.</summary>
        void Reoptomize(TileLayer tileLayer, string projectDir);

        /// <summary>Drops queued registration of the layer and stops a running one.</summary>
        void StopRegistration(TileLayer tileLayer);

        ImageFormat[] GetSupportedOutputImageFormats(TileLayer tileLayer);
    }
}
