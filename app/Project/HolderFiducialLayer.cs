using Rendario.Applications.Perseus.Base.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>The group of the holder's fiducial pictures.</summary>
    public class HolderFiducialLayer : LayerGroup
    {
        public HolderFiducialLayer() : base(LayerPermission.None)
        {
            DisplayName = "Fiducials";
        }
    }
}
