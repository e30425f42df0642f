namespace Rendario.Applications.Perseus.Project
{
    /// <summary>A layer that can be copied (into this or another project).</summary>
    public interface ICloneableLayer : ILayer
    {
        /// <summary>A copy with a new Guid; with <paramref name="withContent"/> false a group is copied without its layers and a tile layer without its acquired tiles.</summary>
        ILayer Copy(bool withContent);
    }
}
