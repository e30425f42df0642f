namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>The program's persisted settings.</summary>
    public interface IConfigurationManager
    {
        /// <summary>The folder that holds the settings, logs and bug reports.</summary>
        string AppDataDirectoryPath { get; }

        /// <summary>The live settings object for a settings interface (changes are saved at once), or null for an unknown one.</summary>
        T GetSettings<T>() where T : class;
    }
}
