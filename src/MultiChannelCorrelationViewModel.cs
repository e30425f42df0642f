/*
 * Drives a layer's channel correlation panel: it exposes one ChannelCorrelationViewModel per
 * channel definition of the current layer and applies their edits after a pause. Setting
 * CurrentLayer fetches the layer's pyramid attributes, rebuilds Channels and re-derives which
 * parts of the panel are enabled, visible or expanded. Qualifying edits in a channel mark changes
 * as pending and restart a one-shot timer. When that timer elapses, or when ApplyChangesCommand
 * runs, ApplyChanges calls ApplyChanges on every channel. Histogram calculators reported by the
 * image analysis manager are attached to the channel whose definition Guid matches, and expansion
 * follows WantsExpanded and ExpanderIsEnabled together.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows;
using System.Windows.Media.Animation;

using Rendario.Applications.Common.ImageAnalysis;
using Rendario.Applications.Perseus.Base.Interfaces.Settings;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Common.ViewModels;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class MultiChannelCorrelationViewModel : ViewModelBase
    {
        /// <summary>
        /// One-shot countdown that merges a burst of channel edits into a single ApplyChanges. It
        /// defaults to 2000 ms and Debounce restarts it on each qualifying edit. With a 2000 ms
        /// interval, edits at 0 ms and 1500 ms are applied once, at about 3500 ms.
        /// </summary>
        Timer debounceTimer = new Timer(TimeSpan.FromSeconds(2).TotalMilliseconds);

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="perseusApplication">Perseus application object.</param>
        public MultiChannelCorrelationViewModel(ILicenseManager licenseManager, IPerseusApplication perseusApplication)
        {
            // Evaluated once, here; nothing in this class sets the property again.
            IsColorCorrelationLicensed = licenseManager.IsLicensed(Plugin.Interfaces.Services.LicensingOption.ColorCorrelation);

            this.perseusApplication = perseusApplication;
            imageAnalysisManager = perseusApplication.ImageAnalysisManager;
            imagePyramidManager = perseusApplication.ImagePyramidManager;
            // The subscription is never removed in this class, so analyzer updates keep reaching
            // imageAnalysisManager_AnalyzersChanged for as long as the manager holds this view
            // model.
            imageAnalysisManager.AnalyzersChanged += new EventHandler<AnalyzersChangedEventArgs>(imageAnalysisManager_AnalyzersChanged);

            // The optional setting is read as milliseconds because Timer.Interval is in
            // milliseconds, and an absent or empty value keeps the 2000 ms default.
            string debounceConfigValue = ConfigurationManager.AppSettings["ChannelColorCorrelation.DebounceTimeout"];
            if (!string.IsNullOrEmpty(debounceConfigValue))
            {
                // double.Parse uses the current culture and throws FormatException on a
                // non-numeric value, which fails the constructor.
                debounceTimer.Interval = double.Parse(debounceConfigValue);
            }
            // With AutoReset false the timer fires once per Start, so a quiet period produces
            // exactly one Elapsed instead of repeated applies.
            debounceTimer.AutoReset = false;
            debounceTimer.Elapsed += new ElapsedEventHandler(debounceTimer_Elapsed);
        }

        public bool IsColorCorrelationLicensed { get; private set; }

        private readonly IPerseusApplication perseusApplication;
        private readonly IImageAnalysisManager imageAnalysisManager;
        private readonly IImagePyramidManager imagePyramidManager;
        private IImagePyramidAttributes imagePyramidAttributes;
        /// <summary>
        /// Mirrors CanApplyColorMaps of the current pyramid attributes and is set only by
        /// UpdateState; it is false whenever no attributes are available.
        /// </summary>
        private bool isColorMappingPossible = false;
        /// <summary>
        /// True if channel colors can be applied to the layer, false otherwise.
        /// </summary>
        public bool IsColorMappingPossible
        {
            get { return isColorMappingPossible; }
            private set
            {
                if (isColorMappingPossible != value)
                {
                    this.isColorMappingPossible = value;
                    OnPropertyChanged("IsColorMappingPossible");
                }
            }
        }

        /// <summary>
        /// True only when the attributes allow both color maps and min/max changes, as computed in
        /// UpdateState.
        /// </summary>
        private bool isChannelCorrelationVisible = false;
        /// <summary>
        /// Gets/sets a value indicating whether channel correlation is visible.
        /// </summary>
        public bool IsChannelCorrelationVisible
        {
            get { return isChannelCorrelationVisible; }
            private set
            {
                if (isChannelCorrelationVisible != value)
                {
                    isChannelCorrelationVisible = value;
                    OnPropertyChanged("IsChannelCorrelationVisible");
                }
            }
        }
        
        /// <summary>
        /// Runs on a thread-pool thread of System.Timers.Timer, not on the UI thread, so
        /// ApplyChanges is passed to Asynchronize to run where Channels is changed.
        /// </summary>
        private void debounceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            debounceTimer.Stop();
            Asynchronize(ApplyChanges);
        }

        /// <summary>
        /// The layer whose channels are shown; it changes only through CurrentLayer, which moves
        /// every layer and attribute subscription.
        /// </summary>
        private ILayer currentLayer;

        /// <summary>
        /// Switching layers detaches from the old layer and its pyramid attributes, attaches to the
        /// new ones, schedules a channel rebuild and re-derives the state and visibility flags.
        /// Assigning the same layer again does nothing.
        /// </summary>
        public ILayer CurrentLayer
        {
            get 
            {
                return currentLayer;
            }
            set
            {
                if (value != currentLayer)
                {
                    // The old attributes belong to this view model: they are unsubscribed and
                    // disposed before new ones are fetched, so Changed events from the previous
                    // layer no longer reach UpdateState.
                    if (imagePyramidAttributes != null)
                    {
                        imagePyramidAttributes.Changed -= imagePyramidAttributes_Changed;
                        imagePyramidAttributes.Dispose();
                        imagePyramidAttributes = null;
                    }

                    bool visible = false;
                    bool channelsVisible = false;

                    // Only tile layers are subscribed to PropertyChanged below, so only they are
                    // unsubscribed here.
                    if (currentLayer != null && currentLayer is TileLayer)
                    {
                        currentLayer.PropertyChanged -= currentLayer_PropertyChanged;
                    }
                    currentLayer = value;

                    if (currentLayer != null)
                    {
                        // The result may be null; for tile layers currentLayer_PropertyChanged
                        // repeats the lookup when HasAcquiredTiles changes.
                        imagePyramidAttributes = imagePyramidManager.GetPyramidAttributes(currentLayer.Guid);
                        if (imagePyramidAttributes != null)
                        {
                            imagePyramidAttributes.Changed += imagePyramidAttributes_Changed;
                        }

                        // Tile, image pyramid and large image layers show the panel and its
                        // channel list, but only tile layers are watched for HasAcquiredTiles and
                        // ChannelDefinitions changes.
                        if (currentLayer is TileLayer)
                        {
                            visible = true;
                            currentLayer.PropertyChanged += currentLayer_PropertyChanged;
                            channelsVisible = true;
                            Asynchronize(RefreshChannels);
                        }
                        else if (currentLayer is ImagePyramidLayer)
                        {
                            visible = true;
                            channelsVisible = true;
                            Asynchronize(RefreshChannels);
                        }
                        else if (currentLayer is LargeImageLayer)
                        {
                            visible = true;
                            channelsVisible = true;
                            Asynchronize(RefreshChannels);
                        } 
                        else
                        {
                            // Other layer types still get their channels rebuilt, but IsVisible
                            // and ChannelsVisible stay false.
                            Asynchronize(RefreshChannels);
                        }
                    }
                    // Runs even when value is null. With no attributes it turns off the expander,
                    // color mapping and correlation flags, and the expander collapses because
                    // ExpanderIsEnabled becomes false.
                    UpdateState();
                    // Channel definitions come from IVisibleLayer, so only such layers are
                    // editable; a null layer gives false.
                    this.IsEditable = currentLayer is IVisibleLayer;
                    this.IsVisible = visible;
                    this.ChannelsVisible = channelsVisible;
                    OnPropertyChanged("CurrentLayer");
                    // Opacity and the AutoCB properties are computed from the layer rather than
                    // stored, so they are re-raised for the new layer.
                    OnPropertyChanged("Opacity");
                    OnPropertyChanged("AutoCBVisible");
                    OnPropertyChanged("AutoCBCorrection");
                }
            }
        }

        /// <summary>
        /// The pyramid's capabilities can change while the layer is current, so UpdateState reads
        /// them again.
        /// </summary>
        private void imagePyramidAttributes_Changed(object sender, EventArgs e)
        {
            Asynchronize(UpdateState);
        }


        /// <summary>
        /// Monitor the current tile layer property changes. When tiles are acquired, obtain the pyramid
        /// attributes object if not yet available and attach to its change notification; when the
        /// channel definitions change, refresh the channels.
        /// </summary>
        /// <param name="sender">Who raised the event.</param>
        /// <param name="args">Event arguements.</param>
        private void currentLayer_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // A tile layer may have no pyramid attributes until it acquires tiles, so the lookup
            // is repeated here. The null check stops a second subscription when attributes already
            // exist.
            if (args.PropertyName == "HasAcquiredTiles")
            {
                if (imagePyramidAttributes == null)
                {
                    imagePyramidAttributes = imagePyramidManager.GetPyramidAttributes(currentLayer.Guid);
                    if (imagePyramidAttributes != null)
                    {
                        imagePyramidAttributes.Changed += imagePyramidAttributes_Changed;
                    }
                }
                Asynchronize(UpdateState);
            }
            else if (args.PropertyName == "ChannelDefinitions")
            {
                Asynchronize(RefreshChannels);
            }
        }

        /// <summary>
        /// Attaches a newly reported histogram calculator to the channel whose definition Guid
        /// equals e.Guid. Index i refers to both ChannelDefinitions and Channels, because
        /// RefreshChannels builds one view model per definition in the same order.
        /// </summary>
        private void imageAnalysisManager_AnalyzersChanged(object sender, AnalyzersChangedEventArgs e)
        {
            Synchronize(() =>
                            {
                                IVisibleLayer l = CurrentLayer as IVisibleLayer;
                                if (l != null && Channels != null)
                                {
                                    for (int i = 0; i < l.ChannelDefinitions.Count; ++i)
                                    {
                                        // Channels can lag behind ChannelDefinitions until the
                                        // next rebuild, so indices beyond the current channel list
                                        // are skipped.
                                        if (i < Channels.Count)
                                        {
                                            if (l.ChannelDefinitions[i].Guid == e.Guid)
                                            {
                                                ChannelCorrelationViewModel channel = Channels[i];
                                                // Only the first TileSetHistogramCalculator found is
                                                // used. The outer break stops at the first matching
                                                // definition, so a later definition with the same
                                                // Guid is left unchanged.
                                                var analyzers = imageAnalysisManager.GetAnalyzers(e.Guid, typeof(TileSetHistogramCalculator));
                                                foreach (IImageAnalyzer ia in analyzers)
                                                {
                                                    if (ia is TileSetHistogramCalculator)
                                                    {
                                                        channel.HistogramCalculator = ia as TileSetHistogramCalculator;
                                                        break;
                                                    }
                                                }
                                                break;
                                            }
                                        }
                                    }
                                }
                            });
        }

        /// <summary>
        /// Derives the panel state from the current pyramid attributes. For example,
        /// CanChangeMinMax true with CanApplyColorMaps false gives an enabled expander, no color
        /// mapping and no correlation section.
        /// </summary>
        private void UpdateState()
        {
            if (imagePyramidAttributes != null)
            {
                ExpanderIsEnabled = imagePyramidAttributes.CanChangeMinMax;
                IsColorMappingPossible = imagePyramidAttributes.CanApplyColorMaps;
                IsChannelCorrelationVisible = imagePyramidAttributes.CanApplyColorMaps && imagePyramidAttributes.CanChangeMinMax;
            }
            else
            {
                ExpanderIsEnabled = false;
                IsColorMappingPossible = false;
                IsChannelCorrelationVisible = false;
            }
            
            // Re-applies the user's wish to expand, since IsExpanded also opens or closes the
            // range editor; a disabled expander stays closed.
            IsExpanded = WantsExpanded && ExpanderIsEnabled;
        }

        /// <summary>
        /// Rebuilds the channel view models from the layer's definitions. Assigning the result to
        /// Channels detaches and disposes the previous list.
        /// </summary>
        private void RefreshChannels()
        {
            IVisibleLayer layer = currentLayer as IVisibleLayer;
            if (layer != null)
            {
                List<ChannelCorrelationViewModel> tempChannels = new List<ChannelCorrelationViewModel>();

                for(int i = 0; i < layer.ChannelDefinitions.Count; ++i)
                {
                    if(i < layer.ChannelDefinitions.Count)
                    {
                        ChannelDefinition c = layer.ChannelDefinitions[i];
                        // Index i is the definition's position;
                        // imageAnalysisManager_AnalyzersChanged relies on Channels[i] matching
                        // ChannelDefinitions[i].
                        var cvm = new ChannelCorrelationViewModel(this, c, i, perseusApplication.ConfigurationManager.GetSettings<IHistogramSettings>());

                        tempChannels.Add(cvm);

                        Guid channelGuid = layer.ChannelDefinitions[i].Guid;
                        // A calculator may already exist for this channel. If none does,
                        // HistogramCalculator stays unset until AnalyzersChanged reports one.
                        var analyzers = imageAnalysisManager.GetAnalyzers(channelGuid, typeof(TileSetHistogramCalculator));
                        foreach (IImageAnalyzer ia in analyzers)
                        {
                            if (ia is TileSetHistogramCalculator)
                            {
                                cvm.HistogramCalculator = ia as TileSetHistogramCalculator;
                                break;
                            }
                        }

                        // Selected is subscribed here, not in the Channels setter, although that
                        // setter unsubscribes it when the list is replaced.
                        cvm.Selected += channel_Selected;
                    }
                }
                // The read-only wrapper stops callers from adding or removing channels.
                this.Channels = tempChannels.AsReadOnly();
                if (this.Channels.Count > 0)
                {
                    // The first channel is selected by default, so a two-channel layer opens on
                    // channel 0.
                    this.SelectedChannel = this.Channels[0];
                }
                else
                {
                    // With no definitions, a placeholder with a null definition and index -1 is
                    // selected, so SelectedChannel is never null after a rebuild.
                    this.SelectedChannel = new ChannelCorrelationViewModel(this, null, -1, perseusApplication.ConfigurationManager.GetSettings<IHistogramSettings>());
                }
            }
            else
            {
                // A layer that is not an IVisibleLayer, or no layer, gets an empty channel list
                // and the same placeholder selection.
                this.Channels = new List<ChannelCorrelationViewModel>();
                this.SelectedChannel = new ChannelCorrelationViewModel(this, null, -1, perseusApplication.ConfigurationManager.GetSettings<IHistogramSettings>());
            }
        }

        private void channel_Selected(object sender, EventArgs e)
        {
            // A sender that is not a ChannelCorrelationViewModel clears the selection, because as
            // yields null.
            SelectedChannel = sender as ChannelCorrelationViewModel;
        }

        /// <summary>
        /// Reads and writes go straight to the layer. Without a layer, reads return 1.0 (fully
        /// opaque) and writes are ignored.
        /// </summary>
        public double Opacity
        {
            get
            {
                if (this.CurrentLayer != null)
                {
                    return this.CurrentLayer.Opacity;
                }
                return 1.0;
            }
            set
            {
                if (this.CurrentLayer != null)
                {
                    CurrentLayer.Opacity = value;
                    OnPropertyChanged("Opacity");
                }
            }
        }

        /// <summary>
        /// Available only for tile layers; for any other layer, or none, reads return false and
        /// writes are ignored.
        /// </summary>
        public bool AutoCBCorrection
        {
            get
            {
                return this.CurrentLayer != null
                    && this.CurrentLayer is TileLayer
                    && (CurrentLayer as TileLayer).AutoCBCorrection;
            }
            set
            {
                if (this.CurrentLayer != null && this.CurrentLayer is TileLayer)
                {
                    (CurrentLayer as TileLayer).AutoCBCorrection = value;
                    OnPropertyChanged("AutoCBCorrection");
                }
            }
        }

        public bool AutoCBVisible
        {
            get
            {
                return this.CurrentLayer != null
                    && this.CurrentLayer is TileLayer;
            }
        }

        private bool isEditable = false;
        /// <summary>
        /// Set by CurrentLayer to whether the layer is an IVisibleLayer.
        /// </summary>
        public bool IsEditable
        {
            get { return isEditable; }
            set
            {
                if (isEditable != value)
                {
                    isEditable = value;
                    OnPropertyChanged("IsEditable");
                }
            }
        }

        private bool isVisible = false;
        public bool IsVisible
        {
            get { return isVisible; }
            set
            {
                if (isVisible != value)
                {
                    isVisible = value;
                    OnPropertyChanged("IsVisible");
                }
            }
        }

        private bool isSelected = false;
        /// <summary>
        /// Selecting the panel asks for expansion through WantsExpanded. Deselecting leaves
        /// WantsExpanded unchanged, so the expander keeps its state.
        /// </summary>
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    OnPropertyChanged("IsSelected");

                    if (isSelected == true)
                    {
                        WantsExpanded = true;
                    }
                }
            }
        }

        private bool channelsVisible = false;
        public bool ChannelsVisible
        {
            get { return channelsVisible; }
            set { if (channelsVisible != value) { channelsVisible = value; OnPropertyChanged("ChannelsVisible"); } }
        }

        /// <summary>
        /// Starts true and is then driven by CanChangeMinMax in UpdateState. A change re-derives
        /// IsExpanded immediately.
        /// </summary>
        private bool expanderIsEnabled = true;
        public bool ExpanderIsEnabled
        {
            get { return expanderIsEnabled; }
            set
            {
                if (expanderIsEnabled != value)
                {
                    expanderIsEnabled = value;
                    OnPropertyChanged("ExpanderIsEnabled");
                    IsExpanded = WantsExpanded && ExpanderIsEnabled;
                }
            }
        }

        /// <summary>
        /// Records whether the user wants the expander open, whether or not it is enabled, so
        /// re-enabling the expander restores that choice.
        /// </summary>
        private bool wantsExpanded = false;
        public bool WantsExpanded
        {
            get { return wantsExpanded; }
            set
            {
                if (wantsExpanded != value)
                {
                    wantsExpanded = value;
                    OnPropertyChanged("WantsExpanded");
                    IsExpanded = WantsExpanded && ExpanderIsEnabled;
                }
            }
        }

        /// <summary>
        /// The effective expansion, kept equal to WantsExpanded &amp;&amp; ExpanderIsEnabled by the
        /// setters above. Opening shows the range editor for this view model and closing hides it.
        /// </summary>
        private bool isExpanded = false;
        public bool IsExpanded
        {
            get 
            { 
                return isExpanded;
            }
            set 
            { 
                if (isExpanded != value) 
                {
                    isExpanded = value;
                    if (isExpanded == true)
                    {
                        // Gives the range editor a channel to show; Channels[0] is chosen only
                        // when nothing is selected yet.
                        if(SelectedChannel == null && Channels != null && Channels.Count > 0)
                        {
                            SelectedChannel = Channels[0];
                        }
                        OnShowRangeEdit(this);
                    }
                    else
                    {
                        OnHideRangeEdit();
                    }
                    OnPropertyChanged("IsExpanded");
                } 
            } 
        }

        public event EventHandler SelectedChannelChanged;

        private void OnSelectedChannelChanged()
        {
            // Copying the delegate first avoids calling null if the last handler is removed
            // between the check and the call.
            EventHandler ev = SelectedChannelChanged;
            if (ev != null)
            {
                ev(this, System.EventArgs.Empty);
            }
        }
        
        private ChannelCorrelationViewModel selectedChannel;
        /// <summary>
        /// Keeps IsSelected set on at most the current channel by clearing the previous one before
        /// marking the new one. SelectedChannelChanged fires before the PropertyChanged
        /// notification.
        /// </summary>
        public ChannelCorrelationViewModel SelectedChannel
        {
            get
            {
                return selectedChannel;
            }
            set
            {
                if (selectedChannel != value)
                {
                    if (selectedChannel != null)
                    {
                        selectedChannel.IsSelected = false;
                    }
                    selectedChannel = value;
                    if(selectedChannel != null)
                    {
                        selectedChannel.IsSelected = true;
                    }
                    OnSelectedChannelChanged();
                    OnPropertyChanged("SelectedChannel");
                }
            }
        }

        private IList<ChannelCorrelationViewModel> channels;
        /// <summary>
        /// The setter owns the channel view models. Replacing the list unsubscribes and disposes
        /// every old channel, then subscribes to edits on each new one.
        /// </summary>
        public IList<ChannelCorrelationViewModel> Channels
        {
            get { return channels; }
            set
            {
                if (channels != value)
                {
                    if(channels != null)
                    {
                        foreach(ChannelCorrelationViewModel c in channels)
                        {
                            c.PropertyChanged -= channel_PropertyChanged;
                            c.ChannelChanged -= channel_Changed;
                            c.ColorMaps.CollectionChanged -= channel_ColorMaps_CollectionChanged;
                            c.Selected -= channel_Selected;
                            c.Dispose();
                        }
                    }
                    channels = value;
                    if(channels != null)
                    {
                        foreach (ChannelCorrelationViewModel c in channels)
                        {
                            c.PropertyChanged += channel_PropertyChanged;
                            c.ChannelChanged += channel_Changed;
                            c.ColorMaps.CollectionChanged += channel_ColorMaps_CollectionChanged;
                        }
                    }
                    OnPropertyChanged("Channels");
                }
            }
        }

        private void channel_Changed(object sender, EventArgs args)
        {
        }

        /// <summary>
        /// A change to a channel's color map list counts as an edit. For tile layers it is applied
        /// only once AllTilesAreAcquired is true, while image pyramid and large image layers accept
        /// it at once; other layer types never enable Apply.
        /// </summary>
        private void channel_ColorMaps_CollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            if (currentLayer != null)
            {
                if (currentLayer is TileLayer)
                {
                    TileLayer tl = currentLayer as TileLayer;
                    if (tl.AllTilesAreAcquired == true)
                    {
                        ApplyChangesEnabled = true;
                        Debounce();
                    }
                }
                else if (currentLayer is ImagePyramidLayer)
                {
                    ApplyChangesEnabled = true;
                    Debounce();
                }
                else if (currentLayer is LargeImageLayer)
                {
                    ApplyChangesEnabled = true;
                    Debounce();
                }
            }
        }

        private void channel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (currentLayer != null)
            {
                // Only these rendering properties, plus any property name starting with ColorMap,
                // trigger an apply; other channel notifications are ignored.
                if (e.PropertyName.Equals("Opacity") ||
                    e.PropertyName.Equals("Gamma") ||
                    e.PropertyName.Equals("IsInverted") ||
                    e.PropertyName.Equals("SliderMaxColor") ||
                    e.PropertyName.Equals("GrayMin") ||
                    e.PropertyName.Equals("GrayMax") ||
                    e.PropertyName.Equals("ChannelIsVisible") ||
                    e.PropertyName.StartsWith("ColorMap"))
                {
                    // Unlike color map list changes, edits on tile layers are not gated on
                    // AllTilesAreAcquired here.
                    if (currentLayer is TileLayer)
                    {
                        ApplyChangesEnabled = true;
                        Debounce();
                    }
                    else if (currentLayer is ImagePyramidLayer)
                    {
                        ApplyChangesEnabled = true;
                        Debounce();
                    }
                    else if (currentLayer is LargeImageLayer)
                    {
                        ApplyChangesEnabled = true;
                        Debounce();
                    }
                }
            }
        }

        /// <summary>
        /// Stopping before starting resets the countdown, so each edit pushes the apply back by a
        /// full interval.
        /// </summary>
        void Debounce()
        {
            debounceTimer.Stop();
            debounceTimer.Start();
        }

        // Property ApplyChangesEnabled
        private Boolean applyChangesEnabled = false;
        /// <summary>
        /// True while edits are pending; the edit handlers set it and ApplyChanges clears it at the
        /// end.
        /// </summary>
        public Boolean ApplyChangesEnabled
        {
            get { return applyChangesEnabled; }
            set
            {
                if(applyChangesEnabled != value)
                {
                    applyChangesEnabled = value;
                    OnPropertyChanged("ApplyChangesEnabled");
                }
            }
        }
        private System.Windows.Input.ICommand applyChangesCommand;
        /// <summary>
        /// Lets the user apply pending edits at once. The command is created on first access and
        /// ignores its parameter. A running debounce timer is not stopped, so it can still trigger
        /// a second ApplyChanges.
        /// </summary>
        public System.Windows.Input.ICommand ApplyChangesCommand
        {
            get
            {
                if (this.applyChangesCommand == null)
                {
                    this.applyChangesCommand = new RelayCommand((param) =>
                                                     {
                                                         this.ApplyChanges();
                                                     });
                    
                }
                return this.applyChangesCommand;
            }
        }

        /// <summary>
        /// Calls ApplyChanges on each channel in list order and then clears the pending flag. It is
        /// reached from the debounce timer or from ApplyChangesCommand.
        /// </summary>
        private void ApplyChanges()
        {
            foreach(ChannelCorrelationViewModel cc in Channels)
            {
                cc.ApplyChanges();
            }
            ApplyChangesEnabled = false;
        }
    }
}
