namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>A plug-in's panel in the annotation editor.</summary>
    public interface IAnnotationLayerEditControl
    {
        bool CanServe(IAnnotationLayer annotationLayer);
    }
}
