/*
 * Mutable pair of image and tile counts; as a struct it is copied on assignment.
 */
namespace Rendario.Applications.Perseus.ViewModels
{
    public struct ImageCountContainer
    {
        public int ImageCount;
        public int TileCount;
    }
}
