/*
 * Creates each settings object on first request from a fixed table of interface-to-class
 * factories, attaches it to its XML file under the application data folder, and keeps it for later
 * requests. Save writes back only the objects created so far. The data folder is fixed when the
 * manager is constructed, while the static AppDataFolder reads the environment variable on every
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rendario.Applications.Perseus.Base.Interfaces.Settings;
using Rendario.Applications.Perseus.Interfaces;

namespace Rendario.Applications.Perseus.App
{
    /// <summary>
    /// Hands out one live settings object per settings interface, each read from and saved to
    /// &lt;AppDataDirectoryPath&gt;\Settings\&lt;name&gt;.xml. AppDataDirectoryPath is the
    /// environment variable PERSEUS_APPDATA when set, else a folder "Perseus" under the local
    /// application data folder.
    /// </summary>
    public class PerseusConfigurationManager : IConfigurationManager
    {
        public const string AppDataVariable = "PERSEUS_APPDATA";

        private readonly Dictionary<Type, Func<SettingsBase>> table;
        private readonly Dictionary<Type, SettingsBase> live = new Dictionary<Type, SettingsBase>();

        public PerseusConfigurationManager()
        {
            string overridden = Environment.GetEnvironmentVariable(AppDataVariable);
            AppDataDirectoryPath = AppDataFolder;
            // The default project folder follows the same override: with PERSEUS_APPDATA set to D
            // it is D\Projects, otherwise Perseus Projects under the user's documents folder.
            string defaultDataFolder = !string.IsNullOrEmpty(overridden)
                ? Path.Combine(overridden, "Projects")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Perseus Projects");

            // The one table of settings interfaces and their classes.
            table = new Dictionary<Type, Func<SettingsBase>>
            {
                { typeof(IProjectSettings), () => new ProjectSettings(defaultDataFolder) },
                { typeof(IProjectHistory), () => new ProjectHistory() },
                { typeof(IUserInterfaceSettings), () => new UserInterfaceSettings() },
                { typeof(IViewerSettings), () => new ViewerSettings() },
                { typeof(IStitchingSettings), () => new StitchingSettings() },
                { typeof(IHistogramSettings), () => new HistogramSettings() },
                { typeof(ITileLayerSettings), () => new TileLayerSettings() },
                { typeof(INavigationSettings), () => new NavigationSettings() },
                { typeof(ITileSetTemplatesSettings), () => new TileSetTemplatesSettings() },
            };
        }

        public string AppDataDirectoryPath { get; }

        /// <summary>The folder named by PERSEUS_APPDATA, else LocalApplicationData\Perseus.</summary>
        public static string AppDataFolder
        {
            get
            {
                string overridden = Environment.GetEnvironmentVariable(AppDataVariable);
                return !string.IsNullOrEmpty(overridden)
                    ? overridden
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Perseus");
            }
        }

        public T GetSettings<T>() where T : class
        {
            lock (live)
            {
                SettingsBase settings;
                // The lock makes two threads asking for the same type get one shared object.
                if (!live.TryGetValue(typeof(T), out settings))
                {
                    Func<SettingsBase> create;
                    // An interface not in the table gives null rather than an exception.
                    if (!table.TryGetValue(typeof(T), out create))
                        return null;
                    settings = create();
                    settings.Attach(Path.Combine(AppDataDirectoryPath, "Settings", typeof(T).Name.TrimStart('I') + ".xml"));
                    live[typeof(T)] = settings;
                }
                // The value is cast through object because T has no compile-time relation to
                // SettingsBase.
                return (T)(object)settings;
            }
        }

        public void Save()
        {
            lock (live)
            {
                foreach (var settings in live.Values)
                    settings.Save();
            }
        }
    }
}
