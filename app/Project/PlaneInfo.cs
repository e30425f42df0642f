/*
 * Holds one plane's depth, converted from metres to a Length when built, and its optional label,
 * both fixed after construction.
 */
namespace Rendario.Applications.Perseus.Project
{
    internal class PlaneInfo : IPlaneInfo
    {
        public PlaneInfo(double depthMeters, string label)
        {
            Depth = Rendario.Applications.Perseus.Base.Types.Length.FromMeters(depthMeters);
            Label = label;
        }

        public Rendario.Applications.Perseus.Base.Types.Length Depth { get; }

        public string Label { get; }
    }
}
