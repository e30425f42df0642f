/*
 * Marks a plug-in layer as an annotation layer, adding no members.
 */
namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    public interface IAnnotationLayer : IPluginLayer
    {
    }
}
