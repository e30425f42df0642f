namespace Rendario.Applications.Perseus.Project
{
    /// <summary>The user's answer when a fiducial acquisition asks what to do next.</summary>
    public enum AdjustResponse
    {
        Continue,
        Reacquire,
        Skip,
        Abort
    }
}
