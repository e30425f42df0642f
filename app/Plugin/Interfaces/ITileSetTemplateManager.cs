namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>A tile layer manager that can create layers from tile set templates.</summary>
    public interface ITileSetTemplateManager
    {
        bool CanServe(ITileSetTemplate template);
    }
}
