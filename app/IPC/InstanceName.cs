namespace Rendario.Applications.Perseus.IPC
{
    /// <summary>Names under which the program's processes find each other (the restart uses the exit code).</summary>
    internal static class InstanceName
    {
        /// <summary>Exit code that asks the start to launch the program again.</summary>
        public const int RestartExitCode = 1610;
    }
}
