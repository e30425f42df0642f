/*
 * Gathers product, version, licence and microscope details for an about view. The constructor
 * reads application settings, application info, the plugin container and the licence manager once,
 * and fills the title, product list, version rows and enabled options. Microscope rows are added
 * at once when the microscope is already connected; otherwise they are added later by a handler
 * that fires on connection. The licence properties are read from the licence manager on every
 * access.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class AboutViewModel : ViewModelBase
    {
        private readonly ILicenseManager licenseManager;

        /// <summary>
        /// The service container must supply an ILicenseManager, because it is used for the enabled
        /// options and by the licence properties below.
        /// </summary>
        public AboutViewModel(IPerseusApplication application)
        {
            licenseManager = application.ServiceContainer.GetService<ILicenseManager>();
            var microscopeManager = application.ActiveMicroscopeManager;

            var pictureFile = ConfigurationManager.AppSettings["SplashScreenPath"];
            if (!string.IsNullOrEmpty(pictureFile))
            {
                SplashScreenUri = "pack://siteoforigin:,,,/" + pictureFile;
            }
            else
            {
                SplashScreenUri = "";
            }

            var version = application.PerseusApplicationInfo.Version;
            ProductTitle = string.Format("{0} {1}.{2}", ConfigurationManager.AppSettings["Title"], version.Major, version.Minor);            
            SubProducts = new ObservableCollection<string>();
            // The platform is listed first, then each active plugin, and "Offline Viewer" comes
            // last when it applies.
            SubProducts.Add(application.PerseusApplicationInfo.CurrentPlatform);
            foreach(string plugin in application.PerseusApplicationInfo.ActivePlugins)
            {
                SubProducts.Add(plugin);
            }
            Versions = new ObservableCollection<Tuple<string, string>>();
            {
                var execDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                ApplicationVersion = GetVersion(System.Reflection.Assembly.GetExecutingAssembly().Location);
                Versions.Add(new Tuple<string, string>("Application", ApplicationVersion));
                // The imaging library is looked up beside the executing assembly, and
                // GetVersionInfo throws FileNotFoundException if it is not there.
                Versions.Add(new Tuple<string, string>("Imaging", GetVersion(System.IO.Path.Combine(execDir, "Rendario.Imaging.RIPL.dll"))));

                foreach (var x in application.PluginContainer.Plugins)
                {
                    // One row is added per loaded plugin, using its own name and version rather
                    // than a file version.
                    Versions.Add(new Tuple<string, string>(x.Value.Name, x.Value.Version.ToString()));
                }

                // With no active microscope manager, no microscope rows are ever added.
                if (microscopeManager != null)
                {
                    if (!microscopeManager.IsConnected)
                    {
                        // The handler stays attached until a connected notification arrives, so
                        // the microscope rows are added only once.
                        microscopeManager.IsConnectedChanged += microscopeManager_IsConnectedChanged;
                    }
                    else
                    {
                        GetMicroscopeInfo(microscopeManager);
                    }
                }

                if (application.PerseusApplicationInfo.IsOfflineViewer)
                {
                    SubProducts.Add("Offline Viewer");
                }

                EnabledOptions = new List<string>();
                foreach (string opt in licenseManager.CurrentLicensingOptions)
                {
                    EnabledOptions.Add(opt);
                }
            }
        }

        private void GetMicroscopeInfo(IMicroscopeManager microscopeManager)
        {
            Versions.Add(new Tuple<string, string>("Microscope Model", microscopeManager.MicroscopeModel));
            // Versions notifies its view, so rows added after the view has bound to it show.
            Versions.Add(new Tuple<string, string>("Microscope Version", microscopeManager.MicroscopeVersion.ToString()));
        }
                
        private void microscopeManager_IsConnectedChanged(object sender, EventArgs e)
        {
            var microscopeManager = (IMicroscopeManager)sender;
            // Notifications that still report a disconnected state are ignored, and the handler
            // stays subscribed for the next one.
            if (microscopeManager.IsConnected)
            {
                microscopeManager.IsConnectedChanged -= microscopeManager_IsConnectedChanged;
                // The rows are added on the interface thread, which the bound view requires.
                Asynchronize(() => GetMicroscopeInfo(microscopeManager));
            }
        }

        /// <summary>
        /// Returns the file's FileVersion string, which can be null when the file carries no
        /// version resource.
        /// </summary>
        public static string GetVersion(string filename)
        {
            var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(filename);
            return versionInfo.FileVersion;
        }

        public string ProductTitle { get; private set; }
        public ObservableCollection<string> SubProducts { get; private set; }
        public string SplashScreenUri { get; private set; }
        public string MicroscopeVersion { get; private set; }
        public string MicroscopeModel { get; private set; }
        public string ApplicationVersion { get; private set; }
        public ObservableCollection<Tuple<string, string>> Versions { get; private set; }
        public List<string> EnabledOptions { get; private set; }

        /// <summary>
        /// These licence properties are not cached, so each read reflects the licence manager's
        /// current state.
        /// </summary>
        public bool IsTrialLicense
        {
            get { return licenseManager.IsTrialLicense; }
        }

        public bool IsExpired
        {
            get { return licenseManager.IsExpired; }
        }

        public DateTime ExpiryDate
        {
            get { return licenseManager.ExpiryDate; }
        }
    }
}
