/*
 * Supplies the text and image that a startup splash window binds to. These are a title built from
 * configuration and the running assembly's file version, an image location from configuration, a
 * status message, and a list of platform and plugin names. While startup proceeds, callers push
 * status text through SentMessage and the component list through UpdateInfo.
 */
using Rendario.Applications.Perseus.Interfaces;
using System.Collections.ObjectModel;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class SplashScreenViewModel : ViewModelBase
    {
        public string SplashScreenUri
        {
            get;
            private set;
        }

        public string WindowTitle
        {
            get;
            private set;
        }

        public string Message
        {
            get;
            private set;
        }

        public string ProductTitle
        {
            get;
            private set;
        }

        private ObservableCollection<string> subProducts;
        public ObservableCollection<string> SubProducts
        {
            get
            {
                return subProducts;
            }

            // Each assignment raises SubProducts, so replacing the whole collection in UpdateInfo
            // refreshes bindings.
            private set
            {
                subProducts = value;
                OnPropertyChanged("SubProducts");
            }
        }
        
        public SplashScreenViewModel() : base()
        {
            Message = "Starting Maps";

            var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            ProductTitle = string.Format("{0} {1}.{2}", System.Configuration.ConfigurationManager.AppSettings["Title"], versionInfo.FileMajorPart, versionInfo.FileMinorPart);
            SubProducts = new ObservableCollection<string>();
            
            string splashScreenPath = System.Configuration.ConfigurationManager.AppSettings["SplashScreenPath"];
            // A site-of-origin pack URI resolves the configured relative path against the
            // application's launch location; without the setting the URI stays empty.
            if (string.IsNullOrEmpty(splashScreenPath) == false)
            {
                //root of the product.. where the exe resides.
                SplashScreenUri = "pack://siteoforigin:,,,/" + splashScreenPath;
            }
            else
            {
                SplashScreenUri = "";
            }

            WindowTitle = System.Configuration.ConfigurationManager.AppSettings["Title"];
        }

        public void SentMessage(string message)
        {
            Message = message;
            // Message has a private auto setter that raises nothing, so the change is announced
            // here by hand.
            OnPropertyChanged("Message");
        }

        public void UpdateInfo(IPerseusApplicationInfo info)
        {
            // The platform name comes first, then each active plugin in the order info lists them;
            // a new collection replaces the old one rather than being changed in place.
            System.Collections.Generic.List<string> products = new System.Collections.Generic.List<string>();
            products.Add(info.CurrentPlatform);
            
            foreach (string plugin in info.ActivePlugins)
            {
                products.Add(plugin);
            }

            SubProducts = new ObservableCollection<string>(products);      
        }
    }
}
