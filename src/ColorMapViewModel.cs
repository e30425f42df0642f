/*
 * Presents one color map of a channel correlation view as a histogram slider. The user picks a
 * gray range and a color, and the view model keeps a preview segment and the share of pixels in
 * that range up to date. Gray bounds and color are stored directly in the ColorMap, while the
 * gradient limits, ranges, step sizes and histogram are read from the parent
 * ChannelCorrelationViewModel. Parent notifications are forwarded, and a change to the parent's
 * gray bounds rebuilds the segment, because those bounds are this view's gradient limits. Changes
 * to color, solidity or the user range rerun UpdateSegment, and range changes also rerun
 * UpdateHistogranPercentage.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Common.ViewModels;
using Rendario.Applications.Common;
using Rendario.Types;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class ColorMapViewModel : ViewModelBase, IHistogramSliderViewModel
    {
        #region Private Fields

        /// <summary>
        /// Supplies the gradient limits, histogram and licensing flag, and owns the list this map
        /// is removed from.
        /// </summary>
        ChannelCorrelationViewModel parent;
        ColorMap colorMap;

        ICommand selectColorCommand;
        /// <summary>
        /// Preview segment state written by UpdateSegment; the setters below raise notifications
        /// only on change.
        /// </summary>
        Color segmentMinColor;
        Color segmentMaxColor;
        double segmentMin;
        double segmentMax;
        double segmentGradientMin;
        double segmentGradientMax;
        ICommand clearColorCommand;
        ICommand removeCommand;
        /// <summary>
        /// Share of histogram pixels inside the user's gray range, written by
        /// UpdateHistogranPercentage.
        /// </summary>
        Percentage histogranPercentage;
        
        #endregion Private Fields

        #region Constructor

        public ColorMapViewModel(ChannelCorrelationViewModel parent, ColorMap colorMap)
        {
            this.parent = parent;
            this.colorMap = colorMap;

            // This subscription keeps the view model reachable from the parent until the parent
            // drops this map's view model.
            parent.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(parent_PropertyChanged);

            // Both are computed here so the preview and percentage are valid before any binding
            // reads them; the percentage needs the parent's histogram to exist already.
            UpdateSegment();
            UpdateHistogranPercentage();
        }

        #endregion Constructor

        #region Public Properties

        public bool IsColorCorrelationLicensed
        {
            get
            {
                return parent.IsColorCorrelationLicensed;
            }
        }

        internal void parent_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // Every parent property is forwarded under its own name, because many properties here
            // simply read the parent.
            OnPropertyChanged(args.PropertyName); // plugged through
            
            //check for special cases...
            switch (args.PropertyName)
            {
                // The parent's gray bounds are this view's gradient limits, so the change is
                // announced under the gradient names and the segment colors, which depend on those
                // limits, are rebuilt.
                case "GrayMin":
                    OnPropertyChanged("GradientMin");
                    UpdateSegment();                    
                    break;
                case "GrayMax":
                    OnPropertyChanged("GradientMax");
                    UpdateSegment();
                    break;
                default:
                    OnPropertyChanged(args.PropertyName);
                    break;
            }
        }

        /// <summary>
        /// Gets the color map associated with this item
        /// </summary>
        public ColorMap ColorMap
        {
            get { return colorMap; }
        }

        /// <summary>
        /// Gets or sets whether the color map has a single solid colors (as opposed to a range).
        /// </summary>
        public bool IsSolid
        {
            get { return colorMap.IsSolid; }
            set 
            {
                if (colorMap.IsSolid != value)
                {
                    colorMap.IsSolid = value;
                    UpdateSegment();
                    OnPropertyChanged("IsSolid");
                }
            }
        }

        public bool IsTransparent
        {
            get
            {
                // Only the alpha channel decides: any color with zero alpha counts as transparent,
                // whatever its RGB values.
                return Color.A == 0;
            }
        }

        /// <summary>
        /// Gets the command to select the current color.
        /// </summary>
        public ICommand SelectColorCommand
        {
            get
            {
                if (selectColorCommand == null)
                {
                    selectColorCommand = new RelayCommand(param => SelectColor());
                }
                return selectColorCommand;
            }
        }

        void SelectColor()
        {
            // The color is replaced only when the prompt returns Ok; a cancel leaves the map
            // unchanged.
            ColorPromptResults promptResults = PromptForColor(Color);
            if (promptResults.Result == PromptResult.Ok)
            {
                Color = promptResults.Color;
            }
        }

        /// <summary>
        /// Gets the color this item represents.
        /// </summary>
        public Color Color
        {
            get { return colorMap.Color; }
            set
            {
                // IsTransparent is announced as well, because it is derived from this color's
                // alpha.
                if (colorMap.Color != value)
                {
                    colorMap.Color = value;
                    UpdateSegment();
                    OnPropertyChanged("Color");
                    OnPropertyChanged("IsTransparent");
                }
            }
        }

        /// <summary>
        /// Sums the histogram bins covering the user range and divides by the total pixel count.
        /// Each bound maps to a bin by its position in the histogram's intensity span: with
        /// MinPixelIntensity 0, MaxPixelIntensity 1000 and 256 bins, a user range of 250 to 600
        /// gives (250/1000)*255 = 63.75, rounded to bin 64, and (600/1000)*255 = 153, so bins 64
        /// through 153 inclusive are summed.
        /// </summary>
        void UpdateHistogranPercentage()
        {
            long totalPixels = Histogram.NumValues;
            long matchingPixels = 0;
            
            double grayRange = Histogram.MaxPixelIntensity - Histogram.MinPixelIntensity;
            // Convert.ToUInt16 rounds and throws OverflowException on negative or too large
            // results. A uniform image (MaxPixelIntensity equal to MinPixelIntensity) has its one
            // intensity in the first bin, so its range counts as 1 instead of dividing by 0.
            if (grayRange == 0)
            {
                grayRange = 1;
            }
            int rangeStart = Convert.ToUInt16(((colorMap.UserMinPixelIntensity - Histogram.MinPixelIntensity) / grayRange) * (Histogram.NumBins - 1));
            int rangeEnd = Convert.ToUInt16(((colorMap.UserMaxPixelIntensity - Histogram.MinPixelIntensity) / grayRange) * (Histogram.NumBins - 1));

            for (int i = rangeStart; i <= rangeEnd; i++)
            {
                matchingPixels += Histogram.Bins[i];
            }
            
            // Scaled by 100, so 300 matching pixels out of 1200 give 25.0.
            HistogranPercentage = new Percentage((double)matchingPixels / totalPixels * 100.0);
        }

        void UpdateSegment()
        {
            // A solid map shows one opaque color across the whole user range, with the gradient
            // part spanning that same range.
            if (IsSolid)
            {
                Color segmentColor = Color;
                // Alpha is forced to 255 so the preview is drawn opaque even when the chosen color
                // is transparent.
                segmentColor.A = 255;
                SegmentMinColor = segmentColor;
                SegmentMaxColor = segmentColor;
                SegmentMin = GrayMin;
                SegmentMax = GrayMax;
                SegmentGradientMin = GrayMin;
                SegmentGradientMax = GrayMax;
            }
            else
            {
                // Each end's color is the map color scaled by where that gray value lies between
                // the gradient limits, clamped to 0 below and 1 above. With gradient limits 100 to
                // 300 and a user range of 150 to 250, the max end uses (250-100)/200 = 0.75 and
                // the min end uses (150-100)/200 = 0.25.
                float intensity = GrayMax >= GradientMax ? 1 : GrayMax <= GradientMin ? 0 : (float)((GrayMax - GradientMin) / (GradientMax - GradientMin));
                Color color = ColorUtilities.Multiply(Color, intensity);
                color.A = 255;
                SegmentMaxColor = color;    
                
                intensity = GrayMin >= GradientMax ? 1 : GrayMin <= GradientMin ? 0 : (float)((GrayMin - GradientMin) / (GradientMax - GradientMin));
                color = ColorUtilities.Multiply(Color, intensity);
                color.A = 255;
                SegmentMinColor = color;
                SegmentMin = GrayMin;
                SegmentMax = GrayMax;

                // The gradient part is the user range clipped to the gradient limits; a range
                // lying wholly outside on one side collapses to its near bound. With limits 100 to
                // 300 and a user range of 50 to 80, both ends are below 100, so SegmentGradientMin
                // and SegmentGradientMax are both 80. A range of 50 to 200 gives 100 to 200.
                SegmentGradientMin = GrayMin <= GradientMin && GrayMax <= GradientMin ? GrayMax : GrayMin <= GradientMin ? GradientMin : GrayMin;
                SegmentGradientMax = GrayMax >= GradientMax && GrayMin >= GradientMax ? GrayMin : GrayMax >= GradientMax ? GradientMax : GrayMax; 
            }
        }

        public Color SegmentMinColor
        {
            get { return segmentMinColor; }
            set
            {
                if (segmentMinColor != value)
                {
                    segmentMinColor = value;
                    OnPropertyChanged("SegmentMinColor");
                }
            }
        }

        public Color SegmentMaxColor
        {
            get { return segmentMaxColor; }
            set
            {
                if (segmentMaxColor != value)
                {
                    segmentMaxColor = value;
                    OnPropertyChanged("SegmentMaxColor");
                }
            }
        }

        public double SegmentMin
        {
            get { return segmentMin; }
            set
            {
                if (segmentMin != value)
                {
                    segmentMin = value;
                    OnPropertyChanged("SegmentMin");
                }
            }            
        }

        public double SegmentMax
        {
            get { return segmentMax; }
            set
            {
                if (segmentMax != value)
                {
                    segmentMax = value;
                    OnPropertyChanged("SegmentMax");
                }
            }
        }

        public double SegmentGradientMin
        {
            get { return segmentGradientMin; }
            set
            {
                if (segmentGradientMin != value)
                {
                    segmentGradientMin = value;
                    OnPropertyChanged("SegmentGradientMin");
                }
            }
        }

        public double SegmentGradientMax
        {
            get { return segmentGradientMax; }
            set
            {
                if (segmentGradientMax != value)
                {
                    segmentGradientMax = value;
                    OnPropertyChanged("SegmentGradientMax");
                }
            }
        }

        /// <summary>
        /// Gets the command to clear the color to none.
        /// </summary>
        public ICommand ClearColorCommand
        {
            get
            {
                if (clearColorCommand == null)
                {
                    clearColorCommand = new RelayCommand(param => ClearColor());
                }
                return clearColorCommand;
            }
        }  

        void ClearColor()
        {
            // All four channels are zero, so IsTransparent becomes true; a solid preview then
            // shows opaque black, because UpdateSegment forces alpha to 255.
            Color = Color.FromArgb(0, 0, 0, 0);
        }

        /// <summary>
        /// Gets the command to remove this color map.
        /// </summary>
        public ICommand RemoveCommand
        {
            get
            {
                if (removeCommand == null)
                {
                    removeCommand = new RelayCommand(param => RemoveColorMap());
                }
                return removeCommand;
            }
        }

        void RemoveColorMap()
        {
            // Removal is delegated to the parent, which owns the maps.
            parent.RemoveColorMap(colorMap);
        }

        public Percentage HistogranPercentage
        {
            get { return histogranPercentage; }
            set
            {
                if (histogranPercentage != value)
                {
                    histogranPercentage = value;
                    OnPropertyChanged("HistogranPercentage");
                }
            }
        }

        /// <summary>
        /// Satisfy IHistogramSliderViewModel Interface
        /// </summary>
        public string Title
        {
            // This member and the color members below return fixed values to meet the slider
            // interface.
            get { return string.Empty; }
        }

        /// <summary>
        /// Satisfy IHistogramSliderViewModel Interface
        /// </summary>
        public Color TitleBackgroundColor
        {
            get { return Colors.Transparent; }
        }

        /// <summary>
        /// Satisfy IHistogramSliderViewModel Interface
        /// </summary>
        public Color TitleTextColor
        {
            get { return Colors.Transparent; }
        }

        /// <summary>
        /// Satisfy IHistogramSliderViewModel Interface
        /// </summary>
        public Color SliderMaxColor
        {
            get { return Colors.White; }
        }

        public double GrayMax
        {
            get { return (double)colorMap.UserMaxPixelIntensity; }
            set 
            {
                // The slider value is truncated to a ushort, so 12.7 is stored as 12; only a
                // change in the stored value triggers updates.
                ushort v = (ushort)value;
                if (colorMap.UserMaxPixelIntensity != v)
                {
                    colorMap.UserMaxPixelIntensity = v;
                    OnPropertyChanged("GrayMax");

                    // Keeps GrayMin at or below GrayMax. Lowering the max below the min pulls the
                    // min down with it; that nested setter already reruns the segment and
                    // percentage, and they run once more here.
                    if (GrayMin > GrayMax)
                    {
                        GrayMin = GrayMax;
                    }
                    UpdateSegment();
                    UpdateHistogranPercentage();
                }
            }
        }

        public double GrayMin
        {
            get { return (double)colorMap.UserMinPixelIntensity; }
            set
            {
                ushort v = (ushort)value;
                if (colorMap.UserMinPixelIntensity != v)
                {
                    colorMap.UserMinPixelIntensity = (ushort)value;
                    OnPropertyChanged("GrayMin");

                    // The mirror rule: raising the min above the max pushes the max up to the same
                    // value.
                    if (GrayMax < GrayMin)
                    {
                        GrayMax = GrayMin;
                    }
                    UpdateSegment();
                    UpdateHistogranPercentage();
                }
            }
        }

        /// <summary>
        /// The gradient limits are the parent's gray bounds, not this map's own range.
        /// </summary>
        public double GradientMax
        {
            get { return parent.GrayMax; }
        }

        public double GradientMin
        {
            get { return parent.GrayMin; }
        }

        public double RangeMax
        {
            get { return parent.RangeMax; }
        }

        public double RangeMin
        {
            get { return parent.RangeMin; }
        }

        public double SmallChange
        {
            get { return parent.SmallChange; }
        }

        public double LargeChange
        {
            get { return parent.LargeChange; }
        }

        public Histogram Histogram
        {
            get { return parent.Histogram; }
        }

        /// <summary>
        /// Writes go straight to the parent, so all maps under the same parent share this setting.
        /// </summary>
        public bool ParametricHistogram
        {
            get { return parent.ParametricHistogram; }
            set { parent.ParametricHistogram = value; }
        }

        /// <summary>
        /// Inversion is fixed off: the setter discards its value, and IsInvertedIsVisible keeps the
        /// control hidden.
        /// </summary>
        public bool IsInverted
        {
            get { return false; }
            set { return; }
        }

        public bool IsInvertedIsVisible
        {
            get { return false; }
        }

        /// <summary>
        /// A color map offers no close command, and CloseButtonIsVisible hides the button.
        /// </summary>
        public ICommand CloseCommand
        {
            get { return null; }
        }

        public bool CloseButtonIsVisible
        {
            get { return false; }
        }

        #endregion Public Properties        
    }
}
