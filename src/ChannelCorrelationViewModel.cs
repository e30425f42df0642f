/*
 * Per-channel view model that mirrors a channel definition's opacity, visibility and gamma, keeps
 * a list of color-map view models in step with the definition's color maps, and feeds histogram
 * data from a tile-set calculator into the inherited histogram slider. Edits stay local until
 * ApplyChanges writes them to the definition, whose own ApplyChanges runs only if a write raised a
 * property change or the color maps changed. The parent's property changes are re-raised under the
 * same names, so pass-through properties such as IsColorMappingPossible refresh in bindings.
 * Handlers are attached to the parent, the definition, each color map and the calculator, and
 * Dispose detaches them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Rendario.Applications.Common.ImageAnalysis;
using Rendario.Applications.Perseus.Base.Interfaces.Settings;
using Rendario.Applications.Perseus.Project;
using Rendario.Imaging.RawImage;
using Rendario.Applications.Perseus.Common.ViewModels.Utility;

namespace Rendario.Applications.Perseus.ViewModels
{
    /// <summary>
    /// A ChannelCorrelationViewModel is a view model for displaying the histogram, slider, and
    /// contrast controls for a specific channel in a multi-channel layer.
    /// </summary>
    public class ChannelCorrelationViewModel : HistogramSliderViewModel, IDisposable
    {
        /// <summary>
        /// Cap on color maps per channel; AddColorMap and UpdateAddColorMapEnabled both compare the
        /// definition's ColorMaps count against it, so at most two maps can be added through this
        /// class.
        /// </summary>
        private const int MaxColorMaps = 2;

        /// <summary>
        /// Owner whose license, color-mapping and expander state are read through, and whose
        /// WantsExpanded flag this class sets.
        /// </summary>
        private readonly MultiChannelCorrelationViewModel parent;
        private readonly int channelIndex;
        /// <summary>
        /// May be null; then the constructor uses default values, no definition events are hooked,
        /// and ApplyChanges, AddColorMap and RemoveColorMap do nothing.
        /// </summary>
        private readonly ChannelDefinition channelDefinition;

        private double opacity;
        private bool channelIsVisible;
        /// <summary>
        /// Set when a color map is added, removed or raises a property change, so ApplyChanges
        /// still pushes the definition when none of the channel's own values changed; only
        /// ApplyChanges clears it.
        /// </summary>
        private bool colorMapsChanged;

        public ChannelCorrelationViewModel(MultiChannelCorrelationViewModel parent, ChannelDefinition channelDefinition, int channelIndex, IHistogramSettings histogramSettings)
            : base(histogramSettings)
        {
            this.parent = parent;
            this.channelIndex = channelIndex;
            this.channelDefinition = channelDefinition;

            Setup(channelDefinition);

            // Set before the null branch below, which uses it as the starting gamma.
            DefaultGamma = 1.0;

            // Closing only collapses the parent's expander; pending edits are neither applied nor
            // discarded.
            this.CloseCommand = new RelayCommand(param =>
            {
                CloseRangeEdit();
            });

            CloseButtonIsVisible = false;
            TitleVisible = false;   // Hide the title row
            IsInvertedIsVisible = true;

            // Set up local properties
            if (channelDefinition != null)
            {
                // Starting values are copied once here; later changes made on the definition
                // arrive through channelDefinition_PropertyChanged.
                Opacity = channelDefinition.Opacity;
                ChannelIsVisible = channelDefinition.IsVisible;

                Gamma = channelDefinition.Gamma;

                // Both handlers are removed again in Dispose.
                channelDefinition.ColorMaps.CollectionChanged += channelDefinition_ColorMaps_CollectionChanged;
                channelDefinition.PropertyChanged += channelDefinition_PropertyChanged;
            }
            else
            {
                Opacity = 1.0;
                ChannelIsVisible = true;
                Gamma = DefaultGamma;
            }

            // Runs after the definition hooks; with a null definition it only leaves
            // AddColorMapEnabled false.
            InitializeColorMaps();

            // Forward the parent's property changes.
            parent.PropertyChanged += parent_PropertyChanged;
        }

        /// <summary>
        /// Every parent change is re-raised under the same name so bindings on
        /// IsColorCorrelationLicensed, IsColorMappingPossible and ExpanderIsEnabled refresh; for
        /// IsColorMappingPossible the add-command state is recomputed first.
        /// </summary>
        private void parent_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsColorMappingPossible")
            {
                UpdateAddColorMapEnabled();
            }

            OnPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Pulls external definition changes into the local properties; since those setters raise
        /// only on a different value, the values ApplyChanges writes come back as no-ops.
        /// </summary>
        private void channelDefinition_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsVisible" && channelDefinition != null)
            {
                ChannelIsVisible = channelDefinition.IsVisible;
            }
            else if (e.PropertyName == "Opacity" && channelDefinition != null)
            {
                Opacity = channelDefinition.Opacity;
            }
            else if (e.PropertyName == "Gamma")
            {
                Gamma = channelDefinition.Gamma;
            }
        }

        /// <summary>
        /// Save any changes over to the channel definition.
        /// </summary>
        public void ApplyChanges()
        {
            // With no definition nothing is written and ChannelChanged is not raised.
            if (channelDefinition == null)
            {
                return;
            }

            // Hook the channelDefinition's PropertyChanged event, by creating a local, for reporting changes
            var holder = new PropertyChangedHolder();
            // This temporary handler records whether any of the writes below made the definition
            // raise PropertyChanged; it is removed right after, so only these writes count.
            channelDefinition.PropertyChanged += holder.PropertyChanged;

            // Convert.ToUInt16 throws OverflowException for values outside 0 to 65535.
            channelDefinition.UserMinPixelIntensity = Convert.ToUInt16(GrayMin);
            channelDefinition.UserMaxPixelIntensity = Convert.ToUInt16(GrayMax);
            channelDefinition.Opacity = Opacity;
            channelDefinition.IsVisible = ChannelIsVisible;
            // The slider's maximum color becomes the channel's intensity color; SelectChannelColor
            // is where the user edits it.
            channelDefinition.IntensityColor = SliderMaxColor;
            channelDefinition.Gamma = Gamma;
            channelDefinition.InvertIntensity = IsInverted;

            // De-hook our local for reporting changes on the channeldefinition
            channelDefinition.PropertyChanged -= holder.PropertyChanged;

            // Example: if only a color map's property changed, holder.somethingChanged stays false
            // but colorMapsChanged is true, so the definition still applies; if nothing changed,
            // its ApplyChanges is skipped.
            if (holder.somethingChanged || colorMapsChanged)
            {
                channelDefinition.ApplyChanges();
                colorMapsChanged = false;
            }

            // Raised on every call that has a definition, whether or not anything changed.
            OnChannelChanged();
        }

        #region Color Mapping

        /// <summary>
        /// One view model per definition color map; existing maps are wrapped in definition order
        /// and new ones are appended.
        /// </summary>
        private readonly ObservableCollection<ColorMapViewModel> colorMaps = new ObservableCollection<ColorMapViewModel>();

        /// <summary>
        /// Wraps the maps already present; unlike maps added later, these keep whatever color the
        /// view model starts with.
        /// </summary>
        private void InitializeColorMaps()
        {
            if (channelDefinition != null)
            {
                foreach (var colorMap in channelDefinition.ColorMaps)
                {
                    colorMap.PropertyChanged += colorMap_PropertyChanged;
                    var vm = new ColorMapViewModel(this, colorMap);
                    colorMaps.Add(vm);
                }
            }

            UpdateAddColorMapEnabled();
        }

        /// <summary>
        /// Keeps colorMaps in step with the definition's list: removed maps lose their handlers and
        /// view model, added maps get a handler, a view model and a color by position.
        /// </summary>
        private void channelDefinition_ColorMaps_CollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            if (args.OldItems != null)
            {
                foreach (ColorMap colorMap in args.OldItems)
                {
                    colorMap.PropertyChanged -= colorMap_PropertyChanged;
                    var vm = FindViewModel(colorMap);
                    if (vm != null)
                    {
                        // The view model's parent_PropertyChanged is detached from this object's
                        // PropertyChanged before it is dropped.
                        PropertyChanged -= vm.parent_PropertyChanged;
                        colorMaps.Remove(vm);
                        colorMapsChanged = true;
                    }
                }
            }
            if (args.NewItems != null)
            {
                foreach (ColorMap colorMap in args.NewItems)
                {
                    colorMap.PropertyChanged += colorMap_PropertyChanged;
                    var vm = new ColorMapViewModel(this, colorMap);

                    // The color comes from the count before the add: 0 red, 1 green, 2 blue, 3
                    // yellow, then repeating; for example, with one map present the new one is
                    // green.
                    switch (colorMaps.Count % 4)
                    {
                        case 0:
                            vm.Color = System.Windows.Media.Colors.Red;
                            break;

                        case 1:
                            vm.Color = System.Windows.Media.Colors.Green;
                            break;

                        case 2:
                            vm.Color = System.Windows.Media.Colors.Blue;
                            break;

                        default:
                            vm.Color = System.Windows.Media.Colors.Yellow;
                            break;
                    }

                    colorMaps.Add(vm);
                    colorMapsChanged = true;
                }
            }

            // Recomputed after removals and additions so the add command reflects the new count.
            UpdateAddColorMapEnabled();
        }

        /// <summary>
        /// The raised name carries the map's index and property; a Color change on the second map
        /// gives "ColorMap[1].Color", and a map not in the list gives index -1.
        /// </summary>
        private void colorMap_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            colorMapsChanged = true;

            var idx = channelDefinition.ColorMaps.IndexOf((ColorMap)sender);
            OnPropertyChanged(string.Format("ColorMap[{0}].{1}", idx, args.PropertyName));
        }

        /// <summary>
        /// Linear search comparing wrapped maps with Equals; returns null when no view model wraps
        /// the map.
        /// </summary>
        private ColorMapViewModel FindViewModel(ColorMap colorMap)
        {
            foreach (var vm in colorMaps)
            {
                if (vm.ColorMap.Equals(colorMap))
                {
                    return vm;
                }
            }

            return null;
        }

        #endregion Color Mapping

        #region Event: ChannelChanged

        /// <summary>
        /// Raised at the end of each ApplyChanges that has a definition.
        /// </summary>
        public event EventHandler ChannelChanged;

        private void OnChannelChanged()
        {
            // Copied to a local so a handler removed between the null check and the call cannot
            // null the delegate.
            var handler = this.ChannelChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion Event: ChannelChanged

        #region Event: Selected

        /// <summary>
        /// Raised only when IsSelected changes from false to true.
        /// </summary>
        public event EventHandler Selected;

        private void OnSelected()
        {
            var handler = this.Selected;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion Event: Selected

        #region HistogramCalculator

        /// <summary>
        /// Current calculator; HistogramChanged is subscribed only while the calculator is held
        /// here.
        /// </summary>
        private TileSetHistogramCalculator histogramCalculator;

        /// <summary>
        /// Gets/sets the <see cref="TileSetHistogramCalculator"/> used to render the histogram bitmap based on data retrieved from a
        /// tile set.  Whether the histogram data results from a full tile set calculation or an aggregate incremental image calculation
        /// is invisible to this class.
        /// </summary>
        public TileSetHistogramCalculator HistogramCalculator
        {
            get { return histogramCalculator; }
            set
            {
                // Assigning the same instance does nothing; assigning null clears the displayed
                // histogram.
                if (histogramCalculator != value)
                {
                    // If switching histogram calculator, unsubscribe from old one.
                    if (histogramCalculator != null)
                    {
                        histogramCalculator.HistogramChanged -= histogramCalculator_HistogramChanged;
                    }

                    histogramCalculator = value;

                    if (histogramCalculator != null)
                    {
                        // Create a copy to avoid threading issues
                        var hist = ((Histogram)this.histogramCalculator.Histogram).Clone();
                        // The first histogram goes through Synchronize, while later changes go
                        // through Asynchronize in the handler below.
                        Synchronize(() =>
                        {
                            UpdateHistogram(hist);
                        });

                        // Resubscribe to new object
                        histogramCalculator.HistogramChanged += histogramCalculator_HistogramChanged;
                    }
                    else
                    {
                        UpdateHistogram(null);
                    }
                }
            }
        }

        private void histogramCalculator_HistogramChanged(object sender, HistogramChangeEventArgs e)
        {
            // Create a copy to avoid threading issues. The raising calculator is read from the
            // sender, since the field may be cleared or replaced meanwhile on the UI thread.
            var calculator = (TileSetHistogramCalculator)sender;
            var hist = ((Histogram)calculator.Histogram).Clone();
            // The update is queued asynchronously because the calculator may raise this event off
            // the UI thread. The clone is taken first so a later recalculation cannot change the
            // data before the queued update runs. A calculator replaced by then is ignored.
            Asynchronize(() =>
            {
                if (calculator != histogramCalculator)
                {
                    return;
                }
                UpdateHistogram(hist);

                // The layer is read when the queued update runs, not when the event was raised.
                var tileLayer = parent.CurrentLayer as TileLayer;
                // Automatic contrast/brightness applies only when the layer enables it and tiles
                // changed; GrayMin and GrayMax are then set from the histogram using the black and
                // white tail percentages.
                if (tileLayer != null && tileLayer.AutoCBCorrection && e.Reason == HistogramChangeReason.TilesChanged && hist != null)
                {
                    // Apply new CB correction
                    GrayMin = hist.GetPixelMin(this.histogramSettings.BlackTailPercent);
                    GrayMax = hist.GetPixelMax(this.histogramSettings.WhiteTailPercent);
                }
            });
        }

        #endregion HistogramCalculator

        private bool isSelected;

        #region Properties

        public int ChannelIndex
        {
            get { return channelIndex; }
        }

        public ObservableCollection<ColorMapViewModel> ColorMaps
        {
            get { return colorMaps; }
        }

        /// <summary>
        /// Pass-through to the parent; bindings refresh because parent_PropertyChanged re-raises
        /// the parent's change.
        /// </summary>
        public bool IsColorCorrelationLicensed
        {
            get { return parent.IsColorCorrelationLicensed; }
        }

        public bool IsColorMappingPossible
        {
            get { return parent.IsColorMappingPossible; }
        }

        public bool ExpanderIsEnabled
        {
            get { return parent.ExpanderIsEnabled; }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            // OnSelected fires before the IsSelected notification, and only on selection, not
            // deselection.
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    if (isSelected)
                        OnSelected();
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        /// <summary>
        /// Local value only; the definition receives it in ApplyChanges.
        /// </summary>
        public double Opacity
        {
            get { return opacity; }
            set
            {
                if (opacity != value)
                {
                    opacity = value;
                    OnPropertyChanged("Opacity");
                }
            }
        }

        public bool ChannelIsVisible
        {
            get { return channelIsVisible; }
            set
            {
                if (channelIsVisible != value)
                {
                    channelIsVisible = value;
                    OnPropertyChanged("ChannelIsVisible");
                }
            }
        }

        private double defaultGamma;
        /// <summary>
        /// Fixed at 1.0 by the constructor; the setter is private.
        /// </summary>
        public double DefaultGamma
        {
            get
            {
                return defaultGamma;
            }

            private set
            {
                if (defaultGamma != value)
                {
                    defaultGamma = value;
                    OnPropertyChanged("DefaultGamma");
                }
            }
        }

        private double gamma;
        public double Gamma
        {
            get
            {
                return gamma;
            }

            set
            {
                if (gamma != value)
                {
                    gamma = value;
                    OnPropertyChanged("Gamma");
                }
            }
        }

        #endregion Properties

        #region Commands

        private System.Windows.Input.ICommand selectChannelColorCommand;

        /// <summary>
        /// Created lazily on first read and reused afterwards.
        /// </summary>
        public System.Windows.Input.ICommand SelectChannelColorCommand
        {
            get
            {
                if (selectChannelColorCommand == null)
                {
                    selectChannelColorCommand = new RelayCommand(
                        param => this.SelectChannelColor()
                        );
                }

                return selectChannelColorCommand;
            }
        }

        #endregion Commands

        #region Command: SelectChannelColor

        /// <summary>
        /// Only an Ok result replaces SliderMaxColor; the definition's intensity color is updated
        /// later by ApplyChanges.
        /// </summary>
        private void SelectChannelColor()
        {
            var result = PromptForColor(SliderMaxColor);
            if (result.Result == PromptResult.Ok)
            {
                SliderMaxColor = result.Color;
            }
        }

        #endregion Command: SelectChannelColor

        #region Command: AddColorMap

        private System.Windows.Input.ICommand addColorMapCommand;

        public System.Windows.Input.ICommand AddColorMapCommand
        {
            get
            {
                if (addColorMapCommand == null)
                {
                    addColorMapCommand = new RelayCommand(
                        param => this.AddColorMap()
                        );
                }

                return addColorMapCommand;
            }
        }

        /// <summary>
        /// The new map copies the definition's stored user intensities, not pending GrayMin/GrayMax
        /// edits; adding it to the definition fires the collection handler, which creates the view
        /// model and color. At the cap the call does nothing.
        /// </summary>
        private void AddColorMap()
        {
            if (channelDefinition != null)
            {
                if (channelDefinition.ColorMaps.Count < MaxColorMaps)
                {
                    var colorMap = new ColorMap()
                    {
                        UserMaxPixelIntensity = channelDefinition.UserMaxPixelIntensity,
                        UserMinPixelIntensity = channelDefinition.UserMinPixelIntensity,
                    };
                    channelDefinition.ColorMaps.Add(colorMap);

                    IsSelected = true;

                    parent.WantsExpanded = true;
                }
            }
        }

        /// <summary>
        /// Enabled only when color correlation is licensed, color mapping is possible and the
        /// definition has room; a null definition always disables it.
        /// </summary>
        private void UpdateAddColorMapEnabled()
        {
            if (channelDefinition != null)
            {
                AddColorMapEnabled = IsColorCorrelationLicensed && IsColorMappingPossible && channelDefinition.ColorMaps.Count < MaxColorMaps;
            }
            else
            {
                AddColorMapEnabled = false;
            }
        }

        private bool addColorMapEnabled;
        public bool AddColorMapEnabled
        {
            get { return addColorMapEnabled; }
            set
            {
                if (addColorMapEnabled != value)
                {
                    addColorMapEnabled = value;
                    OnPropertyChanged("AddColorMapEnabled");
                }
            }
        }

        #endregion Command: AddColorMap

        /// <summary>
        /// Removal goes through the definition; the collection handler then drops the view model
        /// and sets colorMapsChanged.
        /// </summary>
        public void RemoveColorMap(ColorMap colorMap)
        {
            if (channelDefinition != null)
            {
                channelDefinition.ColorMaps.Remove(colorMap);
            }
        }

        #region CloseCommand

        private void CloseRangeEdit()
        {
            parent.WantsExpanded = false;
        }

        #endregion CloseCommand

        #region IDisposable Members

        /// <summary>
        /// Detaches every handler this class attached; colorMaps and the calculator field are left
        /// as they are.
        /// </summary>
        public void Dispose()
        {
            this.parent.PropertyChanged -= parent_PropertyChanged;

            if (channelDefinition != null)
            {
                channelDefinition.ColorMaps.CollectionChanged -= channelDefinition_ColorMaps_CollectionChanged;
                channelDefinition.PropertyChanged -= channelDefinition_PropertyChanged;
                foreach (var colorMap in channelDefinition.ColorMaps)
                {
                    colorMap.PropertyChanged -= colorMap_PropertyChanged;
                }
            }

            if (histogramCalculator != null)
            {
                histogramCalculator.HistogramChanged -= histogramCalculator_HistogramChanged;
            }
        }

        #endregion IDisposable Members

        /// <summary>
        /// Flag holder for ApplyChanges; any property change, whatever its name, sets the flag.
        /// </summary>
        private class PropertyChangedHolder
        {
            public bool somethingChanged = false;

            public void PropertyChanged(object s, PropertyChangedEventArgs e)
            {
                somethingChanged = true;
            }
        }
    }
}
