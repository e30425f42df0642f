namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>Stitching options.</summary>
    public interface IStitchingSettings
    {
        /// <summary>The key of the chosen profile in the stitchingProfiles config section.</summary>
        int StitchingPreset { get; set; }
        /// <summary>Stitch tile sets automatically once acquired.</summary>
        bool Autostitch { get; set; }
    }
}
