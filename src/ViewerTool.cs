/*
 * Viewer tools; ScrollZoom is an alias for MoveResize, so both share zero and compare equal.
 */
namespace Rendario.Applications.Perseus.ViewModels
{
    public enum ViewerTool
    {
        MoveResize = 0,
        Ruler = 1,
        ScrollZoom = MoveResize,
    }
}
