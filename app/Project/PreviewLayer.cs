using Rendario.Applications.Perseus.Base.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>A group holding quick preview images; its content can be cleared at once.</summary>
    public class PreviewLayer : LayerGroup
    {
        public PreviewLayer() : base(LayerPermission.All & ~(LayerPermission.AddTileLayer | LayerPermission.IsTileLayerCreationAllowed | LayerPermission.CreateLayer | LayerPermission.CanExport))
        {
            DisplayName = "Previews";
        }
    }
}
