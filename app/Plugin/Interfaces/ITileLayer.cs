/*
 * Marks a plug-in layer as a tile layer; adds no members.
 */
namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    public interface ITileLayer : IPluginLayer
    {
    }
}
