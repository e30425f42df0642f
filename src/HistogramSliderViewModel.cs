/*
 * Drives a histogram slider for one channel. It mirrors a ChannelDefinition's title, colors,
 * inversion and user intensity limits into bindable properties and keeps them in sync through the
 * channel's PropertyChanged event. Changes flow one way, from channel to slider; nothing here
 * writes back to the channel. UpdateHistogram derives the slider range and default limits from the
 * histogram and the tail percentages in the settings, and setting RangeMax derives the step sizes.
 * GrayMin and GrayMax keep the minimum no greater than the maximum and are floored while RangeMax
 * is positive, so the histogram is applied before the limits.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Base.Interfaces.Settings;
using ProjectHistogram = Rendario.Applications.Perseus.Project.Histogram;

namespace Rendario.Applications.Perseus.ViewModels
{
    public abstract class HistogramSliderViewModel : ViewModelBase, IHistogramSliderViewModel
    {
        /// <summary>
        /// Supplies the black and white tail percentages used for the default limits and for auto
        /// range.
        /// </summary>
        protected IHistogramSettings histogramSettings;
        /// <summary>
        /// The channel currently subscribed to, kept so the handler can be detached when Setup
        /// switches channels.
        /// </summary>
        private ChannelDefinition setupChannel;

        public HistogramSliderViewModel(IHistogramSettings histogramSettings)
        {
            this.histogramSettings = histogramSettings;
        }

        /// <summary>
        /// Binds the slider to a channel or, with null, resets it to a 0–255 range and disables
        /// apply, auto range and inversion. UpdateHistogram runs first, so RangeMax is already set
        /// when the limits are assigned and the flooring rule sees the new range.
        /// </summary>
        protected void Setup(ChannelDefinition channelDefinition)
        {
            if (setupChannel != null)
            {
                setupChannel.PropertyChanged -= channelDefinition_PropertyChanged;
            }
            setupChannel = channelDefinition;
            if (channelDefinition != null)
            {
                UpdateHistogram(channelDefinition.Histogram.Clone());
                // GrayMin is set before GrayMax. If the new minimum is above the old maximum, the
                // setter lifts GrayMax to it first, and the next line then sets the real maximum.
                // For example, limits moving from 0–100 to 200–300 pass through 200–200.
                GrayMin = channelDefinition.UserMinPixelIntensity;
                GrayMax = channelDefinition.UserMaxPixelIntensity;
                SliderMaxColor = channelDefinition.IntensityColor;
                TitleBackgroundColor = channelDefinition.DisplayColor;
                Title = channelDefinition.DisplayName;
                IsInverted = channelDefinition.InvertIntensity;
                // The previous channel's handler was detached above, so one subscription stays.
                channelDefinition.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(channelDefinition_PropertyChanged);
                ApplyEnabled = true;
                AutoRangeEnabled = true;
                IsInvertedEnabled = true;
            }
            else
            {
                UpdateHistogram(null);
                GrayMin = 0;
                GrayMax = 255;
                SliderMaxColor = Colors.White;
                // Colors.Transparent is white with zero alpha, and the text color ignores alpha,
                // so the empty title gets black text.
                TitleBackgroundColor = Colors.Transparent;
                Title = string.Empty;
                IsInverted = false;
                ApplyEnabled = false;
                AutoRangeEnabled = false;
                IsInvertedEnabled = false;
            }
        }

        /// <summary>
        /// Mirrors the six channel properties listed here and ignores any other property name. The
        /// cast relies on the sender being the ChannelDefinition that Setup subscribed to, which is
        /// the only place this handler is attached.
        /// </summary>
        void channelDefinition_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "DisplayName")
            {
                Title = ((ChannelDefinition)sender).DisplayName;
            }
            else if (e.PropertyName == "DisplayColor")
            {
                TitleBackgroundColor = ((ChannelDefinition)sender).DisplayColor;
            }
            else if (e.PropertyName == "IntensityColor")
            {
                SliderMaxColor = ((ChannelDefinition)sender).IntensityColor;
            }
            else if (e.PropertyName == "UserMinPixelIntensity")
            {
                GrayMin = ((ChannelDefinition)sender).UserMinPixelIntensity;
            }
            else if (e.PropertyName == "UserMaxPixelIntensity")
            {
                GrayMax = ((ChannelDefinition)sender).UserMaxPixelIntensity;
            }
            else if (e.PropertyName == "InvertIntensity")
            {
                IsInverted = ((ChannelDefinition)sender).InvertIntensity;
            }
        }

        /// <summary>
        /// A null histogram, or one with no values, falls back to a 0–255 range and 0–255 defaults
        /// and hides the histogram. Otherwise the range is the histogram's intensity span, and the
        /// defaults cut off the configured black and white tail percentages. Only the defaults
        /// change here; GrayMin and GrayMax are left to the caller.
        /// </summary>
        protected virtual void UpdateHistogram(ProjectHistogram histogram)
        {
            Histogram = histogram;
            if ((histogram != null) && (histogram.NumValues > 0))
            {
                // RangeMin is set before RangeMax; setting RangeMax also recomputes SmallChange
                // and LargeChange.
                RangeMin = histogram.MinPixelIntensity;
                RangeMax = histogram.MaxPixelIntensity;
                DefaultGrayMin = histogram.GetPixelMin(histogramSettings.BlackTailPercent);
                DefaultGrayMax = histogram.GetPixelMax(histogramSettings.WhiteTailPercent);
                ParametricEnabled = true;
                HistogramVisible = true;
            }
            else
            {
                RangeMin = 0;
                RangeMax = 255;
                DefaultGrayMin = 0;
                DefaultGrayMax = 255;
                ParametricEnabled = false;
                HistogramVisible = false;
            }
        }

        public bool TitleVisible
        {
            get { return titleVisible; }
            set
            {
                if (titleVisible != value)
                {
                    titleVisible = value;
                    OnPropertyChanged("TitleVisible");
                }
            }
        }
        bool titleVisible = true;

        /// <summary>
        /// These are the limits suggested by the histogram tails, refreshed by UpdateHistogram and
        /// AutoRange. Changing them does not move GrayMin or GrayMax.
        /// </summary>
        public double DefaultGrayMin
        {
            get { return defaultGrayMin; }
            set
            {
                if (defaultGrayMin != value)
                {
                    defaultGrayMin = value;
                    OnPropertyChanged("DefaultGrayMin");
                }
            }
        }
        double defaultGrayMin;

        public double DefaultGrayMax
        {
            get { return defaultGrayMax; }
            set
            {
                if (defaultGrayMax != value)
                {
                    defaultGrayMax = value;
                    OnPropertyChanged("DefaultGrayMax");
                }
            }
        }
        double defaultGrayMax;

        /// <summary>
        /// Gets or sets the apply command.
        /// </summary>
        /// <value>The apply command.
        /// </value>
        public ICommand ApplyCommand
        {
            // Unlike the auto range command, apply and close have no built-in action. The owner
            // assigns them, and they stay null until it does.
            get { return applyCommand; }
            set
            {
                if (applyCommand != value)
                {
                    applyCommand = value;
                    OnPropertyChanged("ApplyCommand");
                }
            }
        }
        ICommand applyCommand;

        /// <summary>
        /// Starts true; Setup sets it false when no channel is bound.
        /// </summary>
        public bool ApplyEnabled
        {
            get { return applyEnabled; }
            set
            {
                if (applyEnabled != value)
                {
                    applyEnabled = value;
                    OnPropertyChanged("ApplyEnabled");
                }
            }
        }
        bool applyEnabled = true;

        public virtual bool ApplyButtonIsVisible
        {
            get { return applyButtonIsVisible; }
            set
            {
                if (applyButtonIsVisible != value)
                {
                    applyButtonIsVisible = value;
                    OnPropertyChanged("ApplyButtonIsVisible");
                }
            }
        }
        bool applyButtonIsVisible;

        /// <summary>
        /// Picks black text when the background's luminance is above 0.5 and white otherwise. Alpha
        /// is ignored, so a transparent background is judged by its RGB alone. For example, yellow
        /// (255, 255, 0) gives about 0.93 and black text, pure red gives 0.2126 and white text, and
        /// mid gray (128, 128, 128) gives about 0.22 and white text.
        /// </summary>
        public static Color DetermineTextColor(System.Windows.Media.Color bgColor)
        {
            double luminescence = GetLuminescence(bgColor);
            if (luminescence > 0.5)
            {
                return Colors.Black;
            }
            else
            {
                return Colors.White;
            }
        }

        private static double GetLuminescence(System.Windows.Media.Color color)
        {
            // Each channel is scaled to 0–1, raised to the power 2.2 to undo display gamma, and
            // weighted with the Rec. 709 coefficients. Those coefficients sum to 1, so white gives
            // 1 and black gives 0.
            return ((0.2126 * Math.Pow(color.R / 255.0, 2.2)) + (0.7152 * Math.Pow(color.G / 255.0, 2.2))) + (0.0722 * Math.Pow(color.B / 255.0, 2.2));

        }

        /// <summary>
        /// Gets or sets the auto range enabled flag.
        /// </summary>
        /// <value>The auto range enabled flag.
        /// </value>
        public bool AutoRangeEnabled
        {
            get { return autoRangeEnabled; }
            set
            {
                if (autoRangeEnabled != value)
                {
                    autoRangeEnabled = value;
                    OnPropertyChanged("AutoRangeEnabled");
                }
            }
        }
        bool autoRangeEnabled = true;

        /// <summary>
        /// Gets the auto range command.
        /// </summary>
        /// <value>The auto range command.
        /// </value>
        public ICommand AutoRangeCommand
        {
            get
            {
                if (autoRangeCommand == null)
                {
                    autoRangeCommand = new RelayCommand((param) => this.AutoRange());
                }
                return autoRangeCommand;
            }
        }
        ICommand autoRangeCommand;

        /// <summary>
        /// Automatically set the minimum and maximum gray values.
        /// </summary>
        protected void AutoRange()
        {
            // Reads the histogram field directly, so a histogram must be present; Setup with a
            // null channel leaves none and sets AutoRangeEnabled false. The defaults are
            // recomputed from the current settings, so changed tail percentages take effect here
            // without a new histogram.
            this.DefaultGrayMin = this.histogram.GetPixelMin(this.histogramSettings.BlackTailPercent);
            this.DefaultGrayMax = this.histogram.GetPixelMax(this.histogramSettings.WhiteTailPercent);
            // The minimum is copied before the maximum, so the push-up rule in the GrayMin setter
            // works as it does in Setup.
            this.GrayMin = this.DefaultGrayMin;
            this.GrayMax = this.DefaultGrayMax;
        }

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>The title.
        /// </value>
        public virtual string Title
        {
            get { return title; }
            set
            {
                if (title != value)
                {
                    title = value;
                    OnPropertyChanged("Title");
                }
            }
        }
        string title;

        /// <summary>
        /// Gets or sets the color of the title background.
        /// </summary>
        /// <value>The color of the title background.
        /// </value>
        public virtual System.Windows.Media.Color TitleBackgroundColor
        {
            get { return titleBackgroundColor; }
            set
            {
                if (titleBackgroundColor != value)
                {
                    titleBackgroundColor = value;
                    // The text color is updated before this property's change is raised, so
                    // listeners to TitleBackgroundColor already see the matching text color.
                    this.TitleTextColor = DetermineTextColor(value);
                    OnPropertyChanged("TitleBackgroundColor");
                }
            }
        }
        System.Windows.Media.Color titleBackgroundColor;

        /// <summary>
        /// Gets or sets the color of the title text.
        /// </summary>
        /// <value>The color of the title text.
        /// </value>
        public System.Windows.Media.Color TitleTextColor
        {
            get { return titleTextColor; }
            set
            {
                if (titleTextColor != value)
                {
                    titleTextColor = value;
                    OnPropertyChanged("TitleTextColor");
                }
            }
        }
        System.Windows.Media.Color titleTextColor = System.Windows.Media.Colors.Black;

        /// <summary>
        /// Gets or sets the color of the max histogram slider.
        /// </summary>
        /// <value>The color of the max histogram slider.
        /// </value>
        public virtual System.Windows.Media.Color SliderMaxColor
        {
            get { return sliderMaxColor; }
            set
            {
                if (sliderMaxColor != value)
                {
                    sliderMaxColor = value;
                    OnPropertyChanged("SliderMaxColor");
                }
            }
        }
        System.Windows.Media.Color sliderMaxColor;

        /// <summary>
        /// Gets the histogram visible flag.
        /// </summary>
        /// <value>The histogram visible flag.
        /// </value>
        public bool HistogramVisible
        {
            get { return histogramVisible; }
            set
            {
                if (histogramVisible != value)
                {
                    histogramVisible = value;
                    OnPropertyChanged("HistogramVisible");
                }
            }
        }
        bool histogramVisible = true;

        /// <summary>
        /// Gets or sets the histogram.
        /// </summary>
        /// <value>The histogram.
        /// </value>
        public ProjectHistogram Histogram
        {
            get { return histogram; }
            // Only UpdateHistogram assigns it.
            private set
            {
                if (histogram != value)
                {
                    histogram = value;
                    OnPropertyChanged("Histogram");
                }
            }
        }
        ProjectHistogram histogram;

        /// <summary>
        /// Gets or sets the gray maximum.
        /// </summary>
        /// <value>The gray max.
        /// </value>
        public virtual double GrayMax
        {
            get { return grayMax; }
            set
            {
                // The comparison happens before flooring. So 200.7 against a stored 200 still
                // passes, floors back to 200, and raises a change for an unchanged value.
                if (grayMax != value)
                {
                    grayMax = value;
                    // Whole intensities are forced whenever RangeMax is positive, for example
                    // 200.7 becomes 200. Fractions are kept only while RangeMax is 0 or below.
                    if (RangeMax > 0)
                    {
                        grayMax = Math.Floor(grayMax);
                    }
                    // Dropping below the minimum drags GrayMin down to match. That nested set then
                    // sees grayMin equal to grayMax, so it does not push back. The GrayMin change
                    // is therefore raised before the GrayMax change.
                    if (grayMax < grayMin)
                    {
                        GrayMin = grayMax;
                    }
                    OnPropertyChanged("GrayMax");
                }
            }
        }
        double grayMax;

        /// <summary>
        /// Gets or sets the gray minimum.
        /// </summary>
        /// <value>The gray min.
        /// </value>
        public virtual double GrayMin
        {
            get { return grayMin; }
            set
            {
                if (grayMin != value)
                {
                    grayMin = value;
                    if (RangeMax > 0)
                    {
                        grayMin = Math.Floor(grayMin);
                    }
                    // Mirror of the GrayMax rule: rising above the maximum pushes GrayMax up, so
                    // the pair ends with the minimum no greater than the maximum.
                    if (grayMin > grayMax)
                    {
                        GrayMax = grayMin;
                    }
                    OnPropertyChanged("GrayMin");
                }
            }
        }
        double grayMin;

        /// <summary>
        /// Gets or sets the range maximum.
        /// </summary>
        /// <value>The range max.
        /// </value>
        public virtual double RangeMax
        {
            get { return rangeMax; }
            set
            {
                if (rangeMax != value)
                {
                    rangeMax = value;
                    // Steps come from RangeMax alone, not from the span above RangeMin. A range of
                    // 1000–1100 therefore still steps by 110 and 11.
                    double tempLargeChange, tempSmallChange;

                    // The steps are 10% and 1% of the range, floored when the range is above 1 but
                    // at least 1. For example, 4095 gives 409 and 40, 50 gives 5 and 1, while a
                    // range of 1 keeps 0.1 and 0.01.
                    tempLargeChange = rangeMax * 0.1;
                    tempSmallChange = rangeMax * 0.01;

                    if (rangeMax > 1)
                    {
                        LargeChange = Math.Max(1, Math.Floor(tempLargeChange));
                        SmallChange = Math.Max(1, Math.Floor(tempSmallChange));
                    }
                    else
                    {
                        LargeChange = tempLargeChange;
                        SmallChange = tempSmallChange;
                    }

                    OnPropertyChanged("RangeMax");
                }
            }
        }
        double rangeMax;

        /// <summary>
        /// Gets or sets the range minimum.
        /// </summary>
        /// <value>The range min.
        /// </value>
        public virtual double RangeMin
        {
            get { return rangeMin; }
            set
            {
                if (rangeMin != value)
                {
                    rangeMin = value;
                    OnPropertyChanged("RangeMin");
                }
            }
        }
        double rangeMin;

        /// <summary>
        /// Gets or sets the small change.
        /// </summary>
        /// <value>The small change.
        /// </value>
        public virtual double SmallChange
        {
            get { return smallChange; }
            set
            {
                if (smallChange != value)
                {
                    smallChange = value;
                    OnPropertyChanged("SmallChange");
                }
            }
        }
        double smallChange;

        /// <summary>
        /// Gets or sets the large change.
        /// </summary>
        /// <value>The large change.
        /// </value>
        public virtual double LargeChange
        {
            get { return largeChange; }
            set
            {
                if (largeChange != value)
                {
                    largeChange = value;
                    OnPropertyChanged("LargeChange");
                }
            }
        }
        double largeChange;

        #region Commands
        /// <summary>
        /// Gets or sets the close command.
        /// </summary>
        /// <value>The close command.
        /// </value>
        public ICommand CloseCommand
        {
            get { return closeCommand; }
            set
            {
                if (closeCommand != value)
                {
                    closeCommand = value;
                    OnPropertyChanged("CloseCommand");
                }
            }
        }
        ICommand closeCommand;

        public virtual bool CloseButtonIsVisible
        {
            get { return closeButtonIsVisible; }
            set
            {
                if (closeButtonIsVisible != value)
                {
                    closeButtonIsVisible = value;
                    OnPropertyChanged("CloseButtonIsVisible");
                }

            }
        }
        bool closeButtonIsVisible;
        #endregion

        #region Parametric Stuff
        /// <summary>
        /// Gets or sets the parametric enabled flag.
        /// </summary>
        /// <value>The parametric enabled flag.
        /// </value>
        public bool ParametricEnabled
        {
            // UpdateHistogram turns this on only when the histogram has values, and turns it off
            // otherwise.
            get { return parametricEnabled; }
            set
            {
                if (parametricEnabled != value)
                {
                    parametricEnabled = value;
                    OnPropertyChanged("ParametricEnabled");
                }
            }
        }
        bool parametricEnabled = true;

        /// <summary>
        /// Gets or sets the parametric histogram flag.
        /// </summary>
        /// <value>The parametric histogram flag.
        /// </value>
        public bool ParametricHistogram
        {
            get { return parametricHistogram; }
            set
            {
                if (parametricHistogram != value)
                {
                    parametricHistogram = value;
                    OnPropertyChanged("ParametricHistogram");
                }
            }
        }
        bool parametricHistogram;
        #endregion

        /// <summary>
        /// Gets or sets the inverted enabled flag.
        /// </summary>
        /// <value>The inverted enabled flag.
        /// </value>
        public bool IsInvertedEnabled
        {
            // Setup clears this when no channel is bound and restores it when one is.
            get { return isInvertedEnabled; }
            set
            {
                if (isInvertedEnabled != value)
                {
                    isInvertedEnabled = value;
                    OnPropertyChanged("IsInvertedEnabled");
                }
            }
        }
        bool isInvertedEnabled = true;

        /// <summary>
        /// Gets or sets the inverted flag.
        /// </summary>
        /// <value>The inverted flag.
        /// </value>
        public bool IsInverted
        {
            // Setup and the change handler set this from the channel's InvertIntensity; this class
            // does not write it back to the channel.
            get { return isInverted; }
            set
            {
                if (isInverted != value)
                {
                    isInverted = value;
                    OnPropertyChanged("IsInverted");
                }
            }
        }
        bool isInverted;

        /// <summary>
        /// Gets or sets the inverted is visible flag.
        /// </summary>
        /// <value>The inverted is visible flag.
        /// </value>
        public bool IsInvertedIsVisible
        {
            get { return isInvertedIsVisible; }
            set
            {
                if (isInvertedIsVisible != value)
                {
                    isInvertedIsVisible = value;
                    OnPropertyChanged("IsInvertedIsVisible");
                }
            }

        }
        bool isInvertedIsVisible;
    }
}
