using Rendario.Applications.Perseus.Base.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>The outline of the holder on the stage; its centre is the holder's centre.</summary>
    public class HolderOutlineLayer : VisibleLayer
    {
        public HolderOutlineLayer() : base(LayerPermission.Align | LayerPermission.Alignable)
        {
            DisplayName = "Outline";
        }
    }
}
