/*
 * Wraps a tile set template for a list. A missing or default template is shown as the fixed "<
 * Default Template >" label, and any other by its display name.
 */
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ViewModels
{

    public class TileSetTemplateItem
    {
        public TileSetTemplate TileSetTemplate
        {
            get;
            private set;
        }

        public TileSetTemplateItem(TileSetTemplate template)
        {
            TileSetTemplate = template;
        }

        public override string ToString()
        {
            if(TileSetTemplate != null && !TileSetTemplate.IsDefault)
            {
                return TileSetTemplate.DisplayName;
            }
            return "< Default Template >";
        }
    }
}
