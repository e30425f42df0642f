namespace Rendario.Applications.Perseus.Project
{
    /// <summary>One focal plane of a tile layer's Z-stack.</summary>
    public interface IPlaneInfo
    {
        /// <summary>Distance of the plane from the stage focus the stack was taken around.</summary>
        Rendario.Applications.Perseus.Base.Types.Length Depth { get; }

        /// <summary>A name for the plane, or null.</summary>
        string Label { get; }
    }
}
