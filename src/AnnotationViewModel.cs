/*
 * Shows the annotation properties of whichever layer is assigned to CurrentLayer, passing reads
 * and writes through to that layer and raising change notifications for the view.
 * Annotation-specific values come from CurrentAnnotationLayer, so for a null or non-annotation
 * layer the getters return fallbacks and most setters do nothing. Separately, each
 * selection-service change rebuilds InjectedControls from the plugin edit controls, on the
 * dispatcher. The current layer's own PropertyChanged events are relayed, with StagePosition and
 * Size expanded into the properties built from them.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;

using Rendario.Types;
using Rendario.Applications.SAL;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Services;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using DisplayClient = Rendario.Imaging.DisplayClient;

namespace Rendario.Applications.Perseus.ViewModels
{
	public class AnnotationViewModel : ViewModelBase
	{
		#region fiels

		private ISelectionService selectionService;
		private IMessageService messageService;
		private IDispatcherService dispatcherService;
		/// <summary>
		/// Read once in the constructor and reused for every layer change; each entry is offered
		/// only when its CanServe accepts the selected layer.
		/// </summary>
		private System.Collections.Generic.IList<IAnnotationLayerEditControl> availableControls;

		private ILicenseManager licenseManager;
		private ILayer currentLayer;
		private System.Windows.Input.ICommand pickCursorColorCommand;
		private System.Windows.Input.ICommand setAnnotationCommand;

		private string notes = string.Empty;

		#endregion

		#region ctor


		/// <summary>
		/// InjectedControls is created before the CurrentLayerChanged subscription, so the handler
		/// always has a collection to clear.
		/// </summary>
		public AnnotationViewModel(IPerseusApplication application)
		{
			this.Application = application;
			this.messageService = application.ServiceContainer.GetService<IMessageService>();
			this.dispatcherService = application.ServiceContainer.GetService<IDispatcherService>();

			this.InjectedControls = new ObservableCollection<IAnnotationLayerEditControl>();
			selectionService = Application.ServiceContainer.GetService<ISelectionService>();
			selectionService.CurrentLayerChanged += this.CurrentLayerChanged;

			IUIPluginContainer pc = application.ServiceContainer.GetService<IUIPluginContainer>();
			availableControls = pc.GetControlInterfaces<IAnnotationLayerEditControl>();
		}

		#endregion

		#region event handlers

		/// <summary>
		/// Rebuilds only InjectedControls and does not touch CurrentLayer, which is assigned from
		/// elsewhere.
		/// </summary>
		private void CurrentLayerChanged(object sender, EventArgs eventArgs)
		{
			// The work is queued on the dispatcher so the bound ObservableCollection changes on
			// the dispatcher thread; the selection service's CurrentLayer is read when the queued
			// action runs, not when the event fired.
			this.dispatcherService.BeginInvoke(new Action(() =>
			{
				try
				{
					// Clearing first leaves the list empty when the selection is null or not an
					// IAnnotationLayer.
					this.InjectedControls.Clear();

					//if the current layer is an annotation layer
					IAnnotationLayer layer = selectionService.CurrentLayer as IAnnotationLayer;
					if (null != layer)
					{
						//for every available control
						foreach (IAnnotationLayerEditControl alc in availableControls)
						{
							//if the control accepts this type of layer
							if (alc.CanServe(layer))
							{
								//add the control to the list of injected controls
								this.InjectedControls.Add(alc);
							}
						}
					}
				}
				catch (Exception ex)
				{
					// A failure here, including one thrown by a plugin's CanServe, is shown and
					// logged instead of propagating, and any controls already added before it stay
					// in the list.
					this.messageService.ShowMessage("Error occurred In AnnotationViewModel while handling a layer selection change. Error: " + ex.Message, "Error");
					Rendario.Logging.Log.WriteException(ex.ToString(), "InternalError", "AnnotationViewModel", ex);
				}
			}));
		}

		#endregion

		public ObservableCollection<IAnnotationLayerEditControl> InjectedControls
		{
			get;
			set;
		}

		public string LayerHeader
		{
			get
			{
				return "Annotation";
			}
		}

		public IPerseusApplication Application
		{
			get;
			private set;
		}

		/// <summary>
		/// Resolved from the service container on first read, then cached in the field.
		/// </summary>
		private ILicenseManager LicenseManager
		{
			get
			{
				if (this.licenseManager == null)
				{
					this.licenseManager = Application.ServiceContainer.GetService<ILicenseManager>();
				}

				return this.licenseManager;
			}
		}

		/// <summary>
		/// The license is checked again on every read, and no change notification is raised for
		/// this property.
		/// </summary>
		public bool EditEnabled
		{
			get
			{
				return LicenseManager.IsLicensed(LicensingOption.Md);
			}
		}


		/// <summary>
		/// Assigning the same reference does nothing. Otherwise the subscription moves from the old
		/// layer to the new one, so only the current layer reaches currentLayer_PropertyChanged,
		/// and every property built from the layer is raised again.
		/// </summary>
		public ILayer CurrentLayer
		{
			get
			{
				return this.currentLayer;
			}

			set
			{
				if (value != this.currentLayer)
				{
					if (this.currentLayer != null)
					{
						this.currentLayer.PropertyChanged -= this.currentLayer_PropertyChanged;
					}
					this.currentLayer = value;
					if (this.currentLayer != null)
					{
						this.currentLayer.PropertyChanged += this.currentLayer_PropertyChanged;
					}

					//update all the properties
					this.OnPropertyChanged("CurrentLayer");
					this.OnPropertyChanged("DisplayName");
					this.OnPropertyChanged("Notes");
					this.OnPropertyChanged("OriginX");
					this.OnPropertyChanged("OriginY");
					this.OnPropertyChanged("OriginR");
					this.OnPropertyChanged("Width");
					this.OnPropertyChanged("Height");
					this.OnPropertyChanged("FillOpacity");
					this.OnPropertyChanged("Color");
					this.OnPropertyChanged("IsArea");
				}
			}
		}

		/// <summary>
		/// Null whenever the current layer is null or not an AnnotationLayer, which sends the
		/// properties below to their fallback values.
		/// </summary>
		public AnnotationLayer CurrentAnnotationLayer
		{
			get
			{
				return this.currentLayer as AnnotationLayer;
			}

		}

		public string DisplayName
		{
			get
			{
				if (this.currentLayer != null)
				{
					return this.currentLayer.DisplayName;
				}
				return string.Empty;
			}

			// The notification is raised even without a layer, so the binding re-reads and gets
			// the empty string.
			set
			{
				if (this.currentLayer != null)
				{
					this.currentLayer.DisplayName = value;
				}
				this.OnPropertyChanged("DisplayName");
			}
		}

		public string Notes
		{
			get
			{
				if (this.CurrentAnnotationLayer != null)
				{
					return this.CurrentAnnotationLayer.Notes;
				}
				// Unlike DisplayName, the fallback here is null rather than an empty string.
				return null;
			}

			set
			{
				if (this.CurrentAnnotationLayer != null)
				{
					this.CurrentAnnotationLayer.Notes = value;
				}
				this.OnPropertyChanged("Notes");
			}
		}

		public Length OriginX
		{
			get
			{
				if (CurrentAnnotationLayer != null)
				{
					// The layer's X value is cast to double and wrapped as a Length in meters.
					return new Length((double)CurrentAnnotationLayer.StagePosition.X, LinearUnit.Meters);
				}

				return null;
			}
			set
			{
				if (CurrentAnnotationLayer != null)
				{
					// The changed position is assigned back to StagePosition, and OriginX is
					// raised only when an annotation layer exists.
					Position pos = CurrentAnnotationLayer.StagePosition;
					pos.X = value;
					CurrentAnnotationLayer.StagePosition = pos;
					OnPropertyChanged("OriginX");
				}
			}
		}

		public Length OriginY
		{
			get
			{
				if (CurrentAnnotationLayer != null)
				{
					return new Length((double)CurrentAnnotationLayer.StagePosition.Y, LinearUnit.Meters);
				}

				return null;
			}
			set
			{
				if (CurrentAnnotationLayer != null)
				{
					Position pos = CurrentAnnotationLayer.StagePosition;
					pos.Y = value;
					CurrentAnnotationLayer.StagePosition = pos;
					OnPropertyChanged("OriginY");
				}
			}
		}

		public Angle OriginR
		{
			get
			{
				if (CurrentAnnotationLayer != null)
				{
					var pos = CurrentAnnotationLayer.StagePosition;
					// Without an R component the getter falls through to Angle.Empty instead of
					// returning a zero angle.
					if (pos.HasR)
					{
						return (Angle)CurrentAnnotationLayer.StagePosition.R;
					}
				}

				return Angle.Empty;
			}
			set
			{
				if (CurrentAnnotationLayer != null)
				{
					Position pos = CurrentAnnotationLayer.StagePosition;
					pos.R = value;
					CurrentAnnotationLayer.StagePosition = pos;
					OnPropertyChanged("OriginR");
				}
			}
		}

		public Length Width
		{
			get
			{
				if (CurrentAnnotationLayer != null)
				{
					return CurrentAnnotationLayer.Size.Width;
				}
				return null;
			}
			set
			{
				if (CurrentAnnotationLayer != null)
				{
					// Only Width is replaced and the layer's current Height is kept; IsArea is
					// raised as well, matching what a Size change on the layer triggers.
					CurrentAnnotationLayer.Size = new SizeLength(value, CurrentAnnotationLayer.Size.Height);
					OnPropertyChanged("Width");
					OnPropertyChanged("IsArea");
				}
			}
		}

		public Length Height
		{
			get
			{
				if (CurrentAnnotationLayer != null)
				{
					return CurrentAnnotationLayer.Size.Height;
				}
				return null;
			}
			set
			{
				if (CurrentAnnotationLayer != null)
				{
					CurrentAnnotationLayer.Size = new SizeLength(CurrentAnnotationLayer.Size.Width, value);
					OnPropertyChanged("Height");
					OnPropertyChanged("IsArea");
				}
			}
		}

		public bool IsArea
		{
			get
			{
				// Reports true when no annotation layer is selected, so the fallback counts as an
				// area.
				return CurrentAnnotationLayer == null ||
					CurrentAnnotationLayer.IsArea;
			}
		}

		public double FillOpacity
		{
			get
			{
				if (CurrentAnnotationLayer != null)
				{
					return CurrentAnnotationLayer.FillOpacity;
				}
				// Falls back to 1 when no annotation layer is selected.
				return 1;
			}
			set
			{
				if (CurrentAnnotationLayer != null)
				{
					CurrentAnnotationLayer.FillOpacity = value;
					OnPropertyChanged("FillOpacity");
				}
			}
		}

		public SolidColorBrush Color
		{
			get
			{
				if (CurrentAnnotationLayer != null)
				{
					System.Drawing.Color clr = this.CurrentAnnotationLayer.Color;
					// A new WPF brush is built on each read by copying the alpha, red, green and
					// blue channels of the layer's drawing color.
					return new SolidColorBrush(System.Windows.Media.Color.FromArgb(clr.A, clr.R, clr.G, clr.B));
				}
				// With no annotation layer, PickCursorColor seeds its prompt from this Transparent
				// brush.
				return System.Windows.Media.Brushes.Transparent;
			}
		}

		#region command bindings

		public ICommand PickCursorColorCommand
		{
			get
			{
				return this.pickCursorColorCommand ?? (this.pickCursorColorCommand = new RelayCommand(param => this.PickCursorColor()));
			}
		}

		public void PickCursorColor()
		{
			// The choice is applied only when the prompt returns Ok and an annotation layer is
			// still selected; the WPF color is copied back channel by channel into a drawing
			// color.
			ColorPromptResults result = PromptForColor(this.Color.Color);

			//if the user clicked OK while an annotation layer is selected
			if (result.Result == PromptResult.Ok && this.CurrentAnnotationLayer != null)
			{
				//update the color
				this.CurrentAnnotationLayer.Color = System.Drawing.Color.FromArgb(result.Color.A, result.Color.R, result.Color.G, result.Color.B);
				OnPropertyChanged("Color");
			}

		}

		public System.Windows.Input.ICommand SetAnnotationCommand
		{
			get
			{
				return setAnnotationCommand ?? (setAnnotationCommand = new RelayCommand(param => SetAnnotation()));
			}
		}

		private void SetAnnotation()
		{
		}

		/// <summary>
		/// StagePosition fans out to the three origin properties and Size to Width, Height and
		/// IsArea; any other name is forwarded unchanged, so the layer's own property names reach
		/// the view.
		/// </summary>
		private void currentLayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "StagePosition")
			{
				OnPropertyChanged("OriginX");
				OnPropertyChanged("OriginY");
				OnPropertyChanged("OriginR");
			}
			else if (e.PropertyName == "Size")
			{
				OnPropertyChanged("Width");
				OnPropertyChanged("Height");
				OnPropertyChanged("IsArea");
			}
			else
				OnPropertyChanged(e.PropertyName);
		}

		#endregion
	}
}
