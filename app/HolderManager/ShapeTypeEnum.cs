/*
 * Sample area outlines, parsed from holder files by name.
 */
namespace Rendario.Applications.Perseus.HolderManager
{
    public enum ShapeTypeEnum
    {
        Rectangle,
        Ellipse
    }
}
