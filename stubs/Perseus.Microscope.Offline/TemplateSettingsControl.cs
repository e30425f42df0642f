// Stands in for a microscope plug-in's tile set template editor: a plain object that shows the
// template it serves and whether that template is being created.
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Perseus.Microscope.Offline
{
    public class TemplateSettingsControl : ITileSetTemplateControl
    {
        public bool CanServe(ITileSetTemplate template) => template != null;

        public bool TemplateIsNew { get; set; }

        public ITileSetTemplate Template { get; private set; }

        /// <summary>Null until a template is served.</summary>
        public object Control => Template == null ? null : this;

        public void Serve(ITileSetTemplate template)
        {
            Template = template;
        }

        public string Title => Template == null ? null : (TemplateIsNew ? "New template: " : "Template: ") + Template.DisplayName;
    }
}
