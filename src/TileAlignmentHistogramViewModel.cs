/*
 * Adapts the shared histogram slider to one channel of a tile layer during tile alignment.
 * SetTileLayer picks that channel's definition, configures the base slider through Setup, chooses
 * a value scale from the histogram's maximum intensity and shows an Apply button that raises
 * ApplyMinMax. NormalizedMin and NormalizedMax divide the slider's GrayMin and GrayMax by that
 * scale, so listeners receive the limits as fractions of the full range. UnsetTileLayer resets
 * every field and passes a null histogram to the base.
 */
using System;
using Rendario.Imaging.DisplayClient;
using HistogramSliderWpf;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Interfaces.Settings;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Interfaces;
using System.Windows.Media;
using System.Windows;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class TileAlignmentHistogramViewModel : HistogramSliderViewModel, IDisposable
    {
        #region Fields

        private IImagePyramidManager imagePyramidManager;
        private IImageAnalysisManager imageAnalysisManager;

        private TileLayer tileLayer;
        private int channel;
        private int planeIndex;

        private ChannelDefinition channelDefinition;
        private double valueScale;

        private Histogram histogram;

        #endregion

        #region Public Methods

        public TileAlignmentHistogramViewModel(IPerseusApplication perseusApplication)
            : base(perseusApplication.ConfigurationManager.GetSettings<IHistogramSettings>())
        {
            this.imagePyramidManager = perseusApplication.ImagePyramidManager;
            this.imageAnalysisManager = perseusApplication.ImageAnalysisManager;

            this.tileLayer = null;
            // -1 marks that no channel or plane is selected.
            this.channel = -1;
            this.planeIndex = -1;

            this.channelDefinition = null;
            // With a scale of 1.0 the normalized values equal the raw gray values until a layer is
            // set.
            this.valueScale = 1.0;

            this.histogram = null;
        }

        public void SetTileLayer(TileLayer tileLayer, int channel, int planeIndex)
        {
            this.tileLayer = tileLayer;
            this.channel = channel;
            this.planeIndex = planeIndex;

            this.channelDefinition = null;
            this.valueScale = 1.0;

            this.histogram = null;

            if (tileLayer != null)
            {
                // The channel must be a valid index into the layer's channel definitions.
                channelDefinition = tileLayer.ChannelDefinitions[channel];

                if (channelDefinition != null)
                {
                    Setup(channelDefinition);

                    // Example: a maximum intensity of 4095 selects 65535, so a GrayMax of 4095
                    // normalizes to about 0.0625; a maximum of 200 selects 255.
                    if (channelDefinition.Histogram.MaxPixelIntensity > 255)
                    {
                        this.valueScale = 65535.0;
                    }
                    else
                    {
                        this.valueScale = 255.0;
                    }

                    CloseButtonIsVisible = false;
                    ApplyButtonIsVisible = true;
                    // A new command is created on each SetTileLayer call; pressing Apply raises
                    // ApplyMinMax.
                    ApplyCommand = new RelayCommand((param) => OnApplyMinMax());

                    TitleTextColor = System.Windows.Media.Colors.Black;

                    UpdateHistogram(channelDefinition.Histogram);
                }
            }
        }

        public void UnsetTileLayer()
        {
            this.tileLayer = null;
            this.channel = -1;
            this.planeIndex = -1;

            this.channelDefinition = null;
            this.valueScale = 1.0;

            this.histogram = null;

            UpdateHistogram(histogram);
        }

        #endregion

        #region Properties

        public float NormalizedMin
        {
            get { return (float)(this.GrayMin / this.valueScale); }
        }

        public float NormalizedMax
        {
            get { return (float)(this.GrayMax / this.valueScale); }
        }

        #endregion

        #region Events

        public event EventHandler ApplyMinMax;

        private void OnApplyMinMax()
        {
            // Copied to a local before the null check, so a handler removed in between is not
            // invoked through a null reference.
            EventHandler eventHandler = this.ApplyMinMax;
            if (eventHandler != null)
            {
                eventHandler(this, EventArgs.Empty);
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion
    }
}
