using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.HolderManager.Layer
{
    /// <summary>Makes the layer that shows a holder type in a project.</summary>
    public static class HolderLayerFactory
    {
        public static HolderLayer Create(HolderDefinition definition) => new HolderLayer(definition);
    }
}
