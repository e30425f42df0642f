namespace Rendario.Applications.Perseus.Base.Interfaces.Settings
{
    /// <summary>How much of each histogram tail is cut off when a display range is chosen automatically (percent).</summary>
    public interface IHistogramSettings
    {
        float WhiteTailPercent { get; set; }
        float BlackTailPercent { get; set; }
    }
}
