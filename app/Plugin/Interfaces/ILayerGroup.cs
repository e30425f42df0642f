/*
 * Marks a plug-in layer as a layer group; adds no members.
 */
namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    public interface ILayerGroup : IPluginLayer
    {
    }
}
