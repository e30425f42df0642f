namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>A plug-in's editor for a tile set template's settings.</summary>
    public interface ITileSetTemplateControl
    {
        bool CanServe(ITileSetTemplate template);

        /// <summary>Set before <see cref="Serve"/>: whether the template is being created.</summary>
        bool TemplateIsNew { get; set; }

        /// <summary>Makes <see cref="Control"/> edit <paramref name="template"/>.</summary>
        void Serve(ITileSetTemplate template);

        object Control { get; }
    }
}
