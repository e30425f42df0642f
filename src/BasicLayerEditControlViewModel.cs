using System.ComponentModel;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ViewModels
{
    /// <summary>
    /// A view model that owns a single layer and exposes the data and commands
    /// in that layers interface.
    /// </summary>
    public class BasicLayerEditControlViewModel : ViewModelBase
    {
        #region Fields

        /// <summary>
        /// The view model subscribes to this layer's PropertyChanged, so the old layer must be
        /// unsubscribed before it is replaced.
        /// </summary>
        ILayer currentLayer;
        bool visible;
        bool isEditable;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the current Layer
        /// </summary>
        public virtual ILayer CurrentLayer
        {
            get { return currentLayer; }
            set
            {
                if (value != currentLayer)
                {
                    if (currentLayer != null)
                    {
                        currentLayer.PropertyChanged -= currentLayer_PropertyChanged;
                    }
                    currentLayer = value;
                
                    //set whether the layer is editable, if the layer is a TileLayer, AnnotationLayer, HolderLayer or
                    //HolderFiducialLayer than it should be read only (no ui writes to it)
                    IsEditable = currentLayer != null && ! (currentLayer is TileLayer
                        || currentLayer is AnnotationLayer
                        || currentLayer is HolderLayer
                        || currentLayer is HolderFiducialLayer);

                    if (currentLayer != null)
                    {
                        currentLayer.PropertyChanged += currentLayer_PropertyChanged;
                    }
                    // These derived properties read from the layer, so they are raised again each
                    // time the layer changes.
                    OnPropertyChanged("CurrentLayer");
                    OnPropertyChanged("IsReadOnly");
                    OnPropertyChanged("DisplayName");
                    OnPropertyChanged("Opacity");
                }            
            }
        }

        void currentLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Layer property names are forwarded unchanged, so they only update bindings where
            // this view model uses the same names.
            OnPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Gets or sets the visibility of the layer pane
        /// </summary>
        public bool Visible
        {
            get { return visible; }
            set
            {
                if (visible != value)
                {
                    visible = value;
                    OnPropertyChanged("Visible");
                }
            }
        }

        /// <summary>
        /// Gets whether the layer is editable (should be shown with ui edit buttons)
        /// </summary>
        public virtual bool IsEditable
        {
            get { return isEditable; }
            private set
            {
                isEditable = value;
                OnPropertyChanged("IsEditable");
            }
        }

        /// <summary>
        /// Gets title of the layer
        /// </summary>
        public virtual string DisplayName
        {
            get
            {
                if (currentLayer != null)
                {
                    return currentLayer.DisplayName;
                }
                else
                {
                    return string.Empty;
                }
            }
            set
            {
                // The comparison uses the getter, which returns an empty string when there is no
                // layer; without a layer nothing is renamed.
                if (value != DisplayName && CurrentLayer != null)
                {
                    CurrentLayer.DisplayName = value;
                    OnPropertyChanged("DisplayName");
                }
            }
        }

        /// <summary>
        /// Gets whether the layer is read only.
        /// </summary>
        public virtual bool IsReadOnly
        {
            get
            {
                // Read-only is decided by the CanAnnotate permission flag and is separate from
                // IsEditable.
                return (currentLayer == null || !currentLayer.Permissions.HasFlag(LayerPermission.CanAnnotate));
            }
        }

        /// <summary>
        /// Gets or sets the opacity of the layer.
        /// </summary>
        public virtual double Opacity
        {
            get
            {
                if (currentLayer != null)
                {
                    return currentLayer.Opacity;
                }
                // With no layer the opacity shows as fully opaque.
                return 1.0;
            }
            set
            {
                // Without a layer nothing is set, as the getter then shows full opacity.
                if (currentLayer != null)
                {
                    currentLayer.Opacity = value;
                    OnPropertyChanged("Opacity");
                }
            }
        }

        #endregion
    }
}
