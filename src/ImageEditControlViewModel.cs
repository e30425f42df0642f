/*
 * Drives the image edit panel. Assigning CurrentLayer shows the panel for any image layer; when
 * the layer is an image pyramid, it also becomes the source for plane and time-frame navigation.
 * The pyramid setter moves the PropertyChanged subscription from the old layer to the new one and
 * raises notifications for every derived property. The handler then relays later changes in plane
 * or time-frame count. Without a pyramid layer, the navigation values fall back to plane and frame
 * 0, counts of 1 and maxima of 0, and both visibility flags are false.
 */
using System.ComponentModel;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class ImageEditControlViewModel : BasicLayerEditControlViewModel
    {
        /// <summary>
        /// Null whenever the current layer is not an ImagePyramidLayer, including image layers of
        /// other kinds.
        /// </summary>
        private ImagePyramidLayer currentPyramidLayer = null;
        private bool currentPlaneVisible;
        private bool currentTimeFrameVisible;

        #region Constructor

        public ImageEditControlViewModel(MultiChannelCorrelationViewModel multiChannelCorrelationViewModel)
        {
            // The correlation view model is only stored and exposed for binding.
            this.MultiChannelCorrelationViewModel = multiChannelCorrelationViewModel; 
        }

        #endregion

        #region Public Properties 
        public MultiChannelCorrelationViewModel MultiChannelCorrelationViewModel
        {
            get; set;
        }

        public ImagePyramidLayer CurrentPyramidLayer 
        {
            get
            {
                return currentPyramidLayer;
            }
            private set
            {
                if(currentPyramidLayer != value)
                {
                    if(currentPyramidLayer != null)
                    {
                        currentPyramidLayer.PropertyChanged -= currentPyramidLayer_PropertyChanged;
                    }
                    currentPyramidLayer = value;
                    if(currentPyramidLayer != null)
                    {
                        currentPyramidLayer.PropertyChanged += currentPyramidLayer_PropertyChanged;
                        // A control is shown only when there is more than one entry to choose
                        // from; for example, 5 planes give true and 1 plane gives false.
                        CurrentPlaneVisible = currentPyramidLayer.NumPlanes > 1;
                        CurrentTimeFrameVisible = currentPyramidLayer.NumTimeFrames > 1;
                    }
                    else
                    {
                        CurrentPlaneVisible = false;
                        CurrentTimeFrameVisible = false;
                    }

                    // All derived values are announced together, since each of them reads from the
                    // new pyramid layer.
                    OnPropertyChanged("CurrentPyramidLayer");
                    OnPropertyChanged("CurrentPlane");
                    OnPropertyChanged("CurrentTimeFrame");
                    OnPropertyChanged("NumPlanes");
                    OnPropertyChanged("NumTimeFrames");
                    OnPropertyChanged("MaxPlane");
                    OnPropertyChanged("MaxTimeFrame");
                }
            }
        }

        private void currentPyramidLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only NumPlanes and NumTimeFrames are relayed. Other layer property changes,
            // including the layer's own CurrentPlane, raise nothing here.
            if(e.PropertyName == "NumPlanes")
            {
                CurrentPlaneVisible = currentPyramidLayer.NumPlanes > 1;
                OnPropertyChanged("NumPlanes");
                OnPropertyChanged("MaxPlane");
                return;
            }

            if(e.PropertyName == "NumTimeFrames")
            {
                CurrentTimeFrameVisible = currentPyramidLayer.NumTimeFrames > 1;
                OnPropertyChanged("NumTimeFrames");
                OnPropertyChanged("MaxTimeFrame");
                return;
            }
        }
        #endregion

        #region Public Properties
        public override ILayer CurrentLayer
        {
            get { return base.CurrentLayer; }
            set
            {
                // Assigning the same layer again does nothing, so the pyramid subscription is not
                // reset.
                if (base.CurrentLayer != value)
                {
                    base.CurrentLayer = value;
                    // Visible covers every ImageLayerBase, while the plane and frame data below
                    // come only from an ImagePyramidLayer.
                    this.Visible = this.CurrentLayer is ImageLayerBase;
                    CurrentPyramidLayer = this.CurrentLayer as ImagePyramidLayer;
                }
            }
        }

        /// <summary>
        /// This string is used in the transform panel so that users know
        /// that they will be manipulating the layer they have selected, and not
        /// the group that contains it.
        /// </summary>
        public string LayerHeader { get { return "Image"; } }

        public bool CurrentPlaneVisible
        {
            get
            {
                return currentPlaneVisible;
            }
            private set
            {
                if(currentPlaneVisible != value)
                {
                    currentPlaneVisible = value;
                    OnPropertyChanged("CurrentPlaneVisible");
                }
            }
        }

        public bool CurrentTimeFrameVisible
        {
            get
            {
                return currentTimeFrameVisible;
            }
            private set
            {
                if (currentTimeFrameVisible != value)
                {
                    currentTimeFrameVisible = value;
                    OnPropertyChanged("CurrentTimeFrameVisible");
                }
            }
        }

        public int CurrentPlane
        {
            get
            {
                if(CurrentPyramidLayer != null)
                {
                    return CurrentPyramidLayer.CurrentPlane;
                }
                return 0;
            }
            set
            {
                // Without a pyramid layer the value is dropped and no notification is raised.
                // Otherwise it is passed to the layer unchanged, and the getter reads it back from
                // the layer.
                if (CurrentPyramidLayer != null)
                {
                    CurrentPyramidLayer.CurrentPlane = value;
                    OnPropertyChanged("CurrentPlane");
                }
            }
        }

        public int CurrentTimeFrame
        {
            get
            {
                if (CurrentPyramidLayer != null)
                {
                    return CurrentPyramidLayer.CurrentTimeFrame;
                }
                return 0;
            }
            set
            {
                // Same pattern as CurrentPlane, applied to the time frame.
                if (CurrentPyramidLayer != null)
                {
                    CurrentPyramidLayer.CurrentTimeFrame = value;
                    OnPropertyChanged("CurrentTimeFrame");
                }
            }
        }

        public int MaxPlane
        {
            get
            {
                // Highest zero-based plane index: 5 planes give 4. The value is 0 both for a
                // single plane and when there is no pyramid layer.
                if(CurrentPyramidLayer != null)
                {
                    return CurrentPyramidLayer.NumPlanes - 1;
                }
                return 0;
            }
        }

        public int NumPlanes
        {
            get
            {
                if (CurrentPyramidLayer != null)
                {
                    return CurrentPyramidLayer.NumPlanes;
                }
                // Without a pyramid layer the count is 1, consistent with MaxPlane being 0.
                return 1;
            }
        }

        public int MaxTimeFrame
        {
            get
            {
                if (CurrentPyramidLayer != null)
                {
                    // Same derivation as MaxPlane: 3 time frames give 2.
                    return CurrentPyramidLayer.NumTimeFrames - 1;
                }
                return 0;
            }
        }

        public int NumTimeFrames
        {
            get
            {
                if (CurrentPyramidLayer != null)
                {
                    return CurrentPyramidLayer.NumTimeFrames;
                }
                return 1;
            }
        }
        #endregion
    }
}
