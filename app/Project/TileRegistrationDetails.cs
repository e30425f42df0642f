/*
 * Keeps a tile's registered flag. Setting it through the property notifies the owning tile under
 * the name RegistrationDetails only when the value changes. Load sets it silently while layers
 * load, resize or reset.
 */
namespace Rendario.Applications.Perseus.Project
{
    /// <summary>Whether a tile has been placed against its neighbours by the registration.</summary>
    public class TileRegistrationDetails
    {
        private readonly TileData tile;
        private bool isRegistered;

        internal TileRegistrationDetails(TileData tile)
        {
            this.tile = tile;
        }

        public bool IsRegistered
        {
            get { return isRegistered; }
            set
            {
                if (isRegistered == value)
                    return;
                isRegistered = value;
                tile.OnPropertyChanged("RegistrationDetails");
            }
        }

        internal void Load(bool registered) => isRegistered = registered;
    }
}
