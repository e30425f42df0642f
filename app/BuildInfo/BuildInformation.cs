namespace Rendario.Applications.Perseus.BuildInfo
{
    /// <summary>The program's build version (the version of this assembly).</summary>
    public static class BuildInformation
    {
        public static System.Version Version => typeof(BuildInformation).Assembly.GetName().Version;
    }
}
