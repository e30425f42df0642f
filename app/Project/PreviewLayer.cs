using Rendario.Applications.Perseus.Base.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>A group holding quick preview images; its content can be cleared at once.</summary>
    public class PreviewLayer : LayerGroup
    {
        public PreviewLayer() : base(LayerPermission.All & ~(LayerPermission.Selection | LayerPermission.Editable | LayerPermission.Parent | LayerPermission.StitchTarget
            | LayerPermission.AddTileLayer | LayerPermission.IsTileLayerCreationAllowed | LayerPermission.CreateLayer | LayerPermission.CanExport | LayerPermission.CanAnnotate))
        {
            DisplayName = "Previews";
        }
    }
}
