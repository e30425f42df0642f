/*
 * Backs an options screen, reading and writing application settings through the configuration
 * manager taken from the application. Most properties go straight to a settings object on every
 * get and set instead of keeping their own copy, so a change lands in the settings the moment it
 * is set. Stitching profiles come from the "stitchingProfiles" section of the application
 * configuration. Its keys are numeric preset ids and its values are the names listed in
 * ProfileNames, and CurrentProfileName maps a chosen name back to its id. The browse and
 * color-pick methods prompt the user and, on Ok, store the answer and raise the matching property
 * change.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Rendario.Applications.Perseus.Base.Interfaces.Settings;
using Rendario.Applications.Perseus.Common.ViewModels;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Types;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class OptionsViewModel : ViewModelBase
    {
        /// <summary>
        /// Maps preset ids (numeric string keys) to profile names. It is loaded once in the
        /// constructor and scanned again each time CurrentProfileName changes.
        /// </summary>
        readonly NameValueCollection stitchingProfiles;
        readonly IConfigurationManager configManager;
        private ICommand browseProjectDataFolderCommand;
        private bool newProjectEnabled;
        private ICommand pickCursorColorCommand;
        private bool okEnabled;
        private string currentProfileName;
        private IList<string> profileNames;

        public static OptionsViewModel Create( IPerseusApplication application )
        {
            return new OptionsViewModel( application );
        }

        public OptionsViewModel( IPerseusApplication application )
        {
            configManager = application.ConfigurationManager;

            ProfileNames = new List<string>();

            stitchingProfiles = (NameValueCollection)System.Configuration.ConfigurationManager.GetSection( "stitchingProfiles" );

            // Each key must parse as an integer, or Int32.Parse throws and construction fails. The
            // profile whose id equals the saved StitchingPreset becomes the current name; if none
            // matches, CurrentProfileName stays null.
            foreach( string key in stitchingProfiles.Keys )
            {
                ProfileNames.Add( stitchingProfiles[key] );

                if( Int32.Parse( key ) == configManager.GetSettings<IStitchingSettings>().StitchingPreset )
                {
                    // Going through the setter writes a preset id back to the settings. With
                    // duplicate names, the first key carrying the name is written, which may
                    // differ from the saved id.
                    CurrentProfileName = stitchingProfiles[key];
                }

            }

            // Set on the field, so no OKEnabled change is raised during construction.
            okEnabled = true;
        }

        public void BrowseProjectDataFolder()
        {
            DirectoryPromptResults results = PromptForDirectory( configManager.GetSettings<IProjectSettings>().ProjectDataFolder, "Select default folder", true, Environment.SpecialFolder.MyComputer );

            if( results.Result == PromptResult.Ok )
            {
                configManager.GetSettings<IProjectSettings>().ProjectDataFolder = results.SelectedPath;
                // ProjectDataFolderDisplay has no field of its own and reads the settings each
                // time, so this notification is what makes the view re-read the folder. Nothing is
                // written if the prompt ends in anything but Ok.
                OnPropertyChanged( "ProjectDataFolderDisplay" );
            }

        }

        public string ProjectDataFolderDisplay
        {
            get { return configManager.GetSettings<IProjectSettings>().ProjectDataFolder; }
        }

        public ICommand BrowseProjectDataFolderCommand
        {
            get { return browseProjectDataFolderCommand ?? (browseProjectDataFolderCommand = new RelayCommand( param => BrowseProjectDataFolder() )); }
        }

        public bool NewProjectEnabled
        {
            get { return newProjectEnabled; }
            // Raises a change on every set, even when the value is the same, unlike OKEnabled,
            // which checks first.
            private set
            {
                newProjectEnabled = value;
                OnPropertyChanged( "NewProjectEnabled" );
            }
        }


        public ICommand PickCursorColorCommand
        {
            get { return pickCursorColorCommand ?? (pickCursorColorCommand = new RelayCommand( param => PickCursorColor() )); }
        }

        public void PickCursorColor()
        {
            ColorPromptResults results = PromptForColor( configManager.GetSettings<IViewerSettings>().CursorColor );

            if( results.Result == PromptResult.Ok )
            {
                configManager.GetSettings<IViewerSettings>().CursorColor = results.Color;
                // CursorColor builds a new brush from the settings on each read, so raising its
                // name here is what refreshes the shown color.
                OnPropertyChanged( "CursorColor" );
            }
        }

        public Brush CursorColor
        {
            get { return new SolidColorBrush( configManager.GetSettings<IViewerSettings>().CursorColor ); }

        }

        /// <summary>
        /// Formats with at most five decimals and no trailing zeros. For example, X = 1.5 and Y =
        /// 2.123456 give "1.5, 2.12346".
        /// </summary>
        private static string FormatPointD( PointD pointD )
        {
            return string.Format( "{0:0.#####}, {1:0.#####}", pointD.X, pointD.Y );
        }

        public bool OKEnabled
        {
            get { return okEnabled; }
            private set
            {
                if( okEnabled != value )
                {
                    okEnabled = value;
                    OnPropertyChanged( "OKEnabled" );
                }
            }
        }

        public string CurrentProfileName
        {
            get { return currentProfileName; }
            set
            {
                // Only a real change does any work, so assigning the current name again neither
                // writes the settings nor raises a change.
                if( currentProfileName != value )
                {
                    currentProfileName = value;

                    // Maps the name back to its preset id by scanning the values, and the first
                    // key with this name wins. A name not in the section leaves StitchingPreset as
                    // it was, but the name is still stored and announced.
                    foreach( string key in stitchingProfiles.Keys )
                    {
                        if( stitchingProfiles[key] == currentProfileName )
                        {
                            configManager.GetSettings<IStitchingSettings>().StitchingPreset = Int32.Parse( key );
                            break;
                        }
                    }

                    OnPropertyChanged( "CurrentProfileName" );
                }
            }
        }

        public IList<string> ProfileNames
        {
            get { return profileNames; }
            set
            {
                // Compares references, so only assigning a different list raises a change. Adding
                // to the current list, as the constructor does, raises none.
                if( !ReferenceEquals( profileNames, value ) )
                {
                    profileNames = value;
                    OnPropertyChanged( "ProfileNames" );
                }
            }
        }

        /// <summary>
        /// A new list is built from the holder manager on every read.
        /// </summary>
        public List<HolderDefinition> HolderTypeList { get { return HolderManager.HolderManager.GetHolderManager().AvailableHolders.Values.ToList(); } }

        public HolderDefinition DefaultHolderType
        {
            get
            {
                // The saved default is kept as a Guid and looked up in the holder manager on each
                // read.
                return HolderManager.HolderManager.GetHolderManager().GetHolderTypeByGuid( configManager.GetSettings<IProjectSettings>().DefaultHolderTypeGuid );

            }
            set
            {
                // The value must not be null, since its Guid is read. Assigning a holder with the
                // same Guid as the saved one does nothing.
                if(configManager.GetSettings<IProjectSettings>().DefaultHolderTypeGuid != value.Guid)
                {
                    configManager.GetSettings<IProjectSettings>().DefaultHolderTypeGuid = value.Guid;
                    OnPropertyChanged( "DefaultHolderType" );
                }
            }
        }

        /// <summary>
        /// Passes straight through to the viewer settings and raises no change notification.
        /// </summary>
        public bool Use360ScanRotationFormat
        {
            get
            {
                return configManager.GetSettings<IViewerSettings>().Use360ScanRotationFormat;
            }
            set
            {
                configManager.GetSettings<IViewerSettings>().Use360ScanRotationFormat = value;
            }

        }

        /// <summary>
        /// Bounds for both histogram tails: 0 to 50 percent inclusive, since the setters reject
        /// only values strictly outside them.
        /// </summary>
        private Percentage histogramTailMin = new Percentage( 0 );
        private Percentage histogramTailMax = new Percentage( 50.0 );

        public Percentage HistogramWhiteTail
        {
            get { return new Percentage( configManager.GetSettings<IHistogramSettings>().WhiteTailPercent ); }
            set
            {
                // Validation runs only when the value differs from the stored one, and the throw
                // comes before the write. A rejected value, such as 60 percent, leaves the stored
                // tail untouched.
                if( new Percentage( configManager.GetSettings<IHistogramSettings>().WhiteTailPercent ) != value )
                {
                    if( value > histogramTailMax || value < histogramTailMin )
                    {
                        throw new ValidationException( string.Format( "Must be between {0} and {1}", histogramTailMin, histogramTailMax ) );
                    }

                    // Stored as a float taken from RawValue; the getter wraps that float in a new
                    // Percentage on each read.
                    configManager.GetSettings<IHistogramSettings>().WhiteTailPercent = (float)value.RawValue;

                    OnPropertyChanged( "HistogramWhiteTail" );
                }

            }
        }

        public Percentage HistogramBlackTail
        {
            get { return new Percentage( configManager.GetSettings<IHistogramSettings>().BlackTailPercent ); }
            set
            {
                // Same rules as HistogramWhiteTail, applied to the black tail.
                if( new Percentage( configManager.GetSettings<IHistogramSettings>().BlackTailPercent ) != value )
                {
                    if( value > histogramTailMax || value < histogramTailMin )
                    {
                        throw new ValidationException( string.Format( "Must be between {0} and {1}", histogramTailMin, histogramTailMax ) );
                    }

                    configManager.GetSettings<IHistogramSettings>().BlackTailPercent = (float)value.RawValue;

                    OnPropertyChanged( "HistogramBlackTail" );
                }

            }
        }

    }
}
