/*
 * Holds the viewer's view model and the small types that viewer code exchanges: event arguments
 * for tool selection, tile set and annotation drawing, tile layer resizing and area selection,
 * results of hit tests and pyramid selection, button descriptions and the viewer toolbox.
 * ViewerControlViewModel feeds the open project's layer groups to its base class, tracks which
 * layers lie under the pointer, and deletes the selected layers. ViewerToolBoxViewModel builds a
 * move button and a ruler button, reports the chosen tool through ToolSelected, and disables the
 * ruler command while the main window reports an alignment in progress.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Rendario.Applications.Common;
using Rendario.Applications.Common.ImageAnalysis;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Common;
using Rendario.Applications.SAL.SharedDataTypes;
using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Perseus.LayerManager;
using Rendario.Types;

namespace Rendario.Applications.Perseus.ViewModels
{
    /// <summary>
    /// Provides logic required to support the viewing of a project.
    /// </summary>
    public class ViewerControlViewModel : ViewerControlViewModelBase
    {
        #region Fields

        /// <summary>
        /// Built on the first read of DeleteCommand.
        /// </summary>
        ICommand deleteCommand;
        IList<ILayer> layerIgnoreList;
        /// <summary>
        /// Layers found under the pointer; the first entry becomes HitTopLayer. Starts as an empty
        /// list, not null.
        /// </summary>
        IList<IVisibleLayer> hitLayers = new List<IVisibleLayer>();
        IVisibleLayer hitTopLayer;

        #endregion

        #region Static

        /// <summary>
        /// Creates a new instance of the ViewerControlViewModel.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="mainViewModel"></param>
        /// <returns></returns>
        public static ViewerControlViewModel Create(IPerseusApplication application, MainWindowViewModel mainViewModel)
        {
            // Factory that does exactly what the constructor does.
            return new ViewerControlViewModel(application, mainViewModel);
        }

        #endregion Static

        #region Constructor  

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="mainViewModel"></param>
        public ViewerControlViewModel(IPerseusApplication application, MainWindowViewModel mainViewModel)
            : base(application, mainViewModel)
        {          
            // Fills Data and DataProject from the project that is open at construction time.
            UpdateData();
        }

        #endregion Constructor

        #region Public Commands

        /// <summary>
        /// Delete the current layer
        /// </summary>
        public ICommand DeleteCommand
        {
            get
            {
                if (deleteCommand == null)
                {
                    deleteCommand = new RelayCommand(param => Delete());
                }
                return deleteCommand;
            }
        }
        void Delete()
        {
            // With no current layer the command does nothing.
            if (CurrentLayer != null)
            {
                if (CurrentTileLayer != null)
                {
                    // If the current tile layer lies outside the field of view,
                    // center on the current layer.
                    if (!ActualFieldOfView.IntersectsWith(CurrentTileLayer.GetVisibleBounds()))
                    {
                        CenterOnCurrentLayer();
                    }
                }

                // Removal goes through the layer control view model and covers every selected
                // layer, not only CurrentLayer; any centering is done first, while the layer still
                // exists.
                Root.LayerControlViewModel.RemoveSelectedLayers();
            }
        }       

        #endregion Public Commands

        protected override void UpdateData()
        {
            // Only the project's layer groups are listed, as the roots of the layer tree.
            IList<ILayer> layerTreeData = new List<ILayer>();

            if (PerseusApplication.ProjectManager.CurrentProject != null)
            {
                foreach (var layerGroup in PerseusApplication.ProjectManager.CurrentProject.LayerGroups)
                {
                    layerTreeData.Add(layerGroup);
                }
            }
            // With no project open, DataProject becomes null and Data an empty list.
            DataProject = PerseusApplication.ProjectManager.CurrentProject;
            Data = layerTreeData;
        }

        public IList<ILayer> LayerIgnoreList
        {
            get { return layerIgnoreList; }
            set
            {
                // Replacing the list raises a notification; changing its contents does not.
                if (layerIgnoreList != value)
                {
                    layerIgnoreList = value;
                    OnPropertyChanged("LayerIgnoreList");
                }
            }
        }

        public IList<IVisibleLayer> HitLayers
        {
            get { return hitLayers; }
            set
            {
                hitLayers = value;
                // ToolTipViewModel must be assigned before this setter runs, because it is
                // dereferenced here; the tool tip receives the same list instance.
                ToolTipViewModel.HitLayers = hitLayers;

                // The first hit becomes HitTopLayer; a null or empty list clears it.
                if (hitLayers != null && hitLayers.Count > 0)
                {
                    HitTopLayer = hitLayers[0];
                }
                else
                {
                    HitTopLayer = null;
                }

                // Raised on every assignment, with no equality check.
                OnPropertyChanged("HitLayers");
            }
        }

        public IVisibleLayer HitTopLayer
        {
            get { return hitTopLayer; }
            set
            {
                if (hitTopLayer != value)
                {
                    hitTopLayer = value;
                    OnPropertyChanged("HitTopLayer");
                }
            }
        }

        /// <summary>
        /// Assigned from outside; nothing in this class creates it.
        /// </summary>
        public ToolTipViewModel ToolTipViewModel { get; set; }
    }
}

namespace Rendario.Applications.Perseus.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;
    using Rendario.Applications.Common;
    using Rendario.Applications.Common.LargeImage;
    using Rendario.Applications.Common.Pyramid;
    using Rendario.Applications.Perseus.Base;
    using Rendario.Applications.Perseus.Interfaces;
    using Rendario.Applications.Perseus.Plugin.Interfaces;
    using Rendario.Applications.Perseus.Plugin.Services;
    using Rendario.Applications.Perseus.Project;
    using Rendario.Common.Utils;
    using Rendario.Imaging.DisplayClient;
    using Rendario.Imaging.RawImage;
    using Rendario.Logging;
    using Rendario.Stitching.Types;
    using Rendario.Types;

    /// <summary>
    /// Carries the tool chosen in the toolbox to ToolSelected subscribers.
    /// </summary>
    public class ToolSelectedEventArgs : EventArgs
    {
        public ViewerTool ViewerTool { get; set; }
    }

    public class HitTestResults
    {
        /// <summary>
        /// A shared instance whose values are all defaults: not inside a layer, no lollipop hit,
        /// row and column 0.
        /// </summary>
        public static HitTestResults Empty = new HitTestResults();

        public bool InsideLayer { get; set; }
        public bool HitedLollipop { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }
        public EdgeMode Edge { get; set; }
        public Point RotatedPoint { get; set; }
    }

    public class PyramidSelection
    {
        public ImagePyramid ImagePyramid { get; set; }
        public Rectangle BoundingBox { get; set; }
        public Point PointTL { get; set; }
        public Point PointTR { get; set; }
        public Point PointBL { get; set; }
        public bool IsEmpty { get; set; }

        public PyramidSelection()
        {
            ImagePyramid = null;
            BoundingBox = Rectangle.Empty;
            PointTL = PointTR = PointBL = Point.Empty;
            IsEmpty = true;
        }
    }

    public class ResizeTileLayerEventArgs : EventArgs
    {
        /// <summary>
        /// Success starts false and is the only settable member, so a handler reports through it
        /// whether the resize was carried out.
        /// </summary>
        public ResizeTileLayerEventArgs(TileLayer tileLayer, SizeLength totalFieldSize, bool left, bool up)
        {
            TileLayer = tileLayer;
            TotalFieldSize = totalFieldSize;
            Left = left;
            Up = up;
            Success = false;
        }

        public TileLayer TileLayer { get; private set; }
        public SizeLength TotalFieldSize { get; private set; }
        public bool Left { get; private set; }
        public bool Up { get; private set; }
        public bool Success { get; set; }
    }

    public class TileSetDrawnEventArgs : EventArgs
    {
        public TileSetDrawnEventArgs(PointD origin, SizeLength size, bool oval)
        {
            Origin = origin;
            Size = size;
            Oval = oval;
        }

        public PointD Origin { get; private set; }
        public SizeLength Size { get; private set; }
        public bool Oval { get; private set; }
    }

    public class AnnotationDrawnEventArgs : EventArgs
    {
        public AnnotationDrawnEventArgs(PointD origin, SizeLength size)
        {
            Origin = origin;
            Size = size;
        }

        public PointD Origin { get; private set; }
        public SizeLength Size { get; private set; }
    }

    public class AreaSelectionEventArgs : EventArgs
    {
        /// <summary>
        /// All values are fixed here, because every property has a private setter;
        /// circumscribedSize is stored as CircumSribedSize.
        /// </summary>
        public AreaSelectionEventArgs(ILayer activeLayer, PointD location, PointD derotatedLocation, SizeLength size, SizeLength circumscribedSize, Rectangle clientSelectionRectangle, ILayerMgrInternal mgr, Rectangle client, Point point, Angle viewerRotation)
        {
            ActiveLayer = activeLayer;
            Location = location;
            DerotatedLocation = derotatedLocation;
            Size = size;
            Mgr = mgr;
            Client = client;
            Point = point;
            ClientSelectionRectangle = clientSelectionRectangle;
            ViewerRotation = viewerRotation;
            CircumSribedSize = circumscribedSize;
        }

        public ILayer ActiveLayer { get; private set; }
        public PointD Location { get; private set; }
        public SizeLength Size { get; private set; }
        public ILayerMgrInternal Mgr { get; private set; }
        public Rectangle Client { get; private set; }
        public Point Point { get; private set; }
        public Rectangle ClientSelectionRectangle { get; private set; }
        public Angle ViewerRotation { get; private set; }
        public SizeLength CircumSribedSize { get; private set; }
        public PointD DerotatedLocation { get; private set; }

        public static AreaSelectionEventArgs Parse(string value)
        {
            return null;
        }
    }

    /// <summary>
    /// A bindable description of one toolbox button; each setter raises PropertyChanged only when
    /// the value actually changes.
    /// </summary>
    public class ToolButtonDefinition : INotifyPropertyChanged
    {
        private string buttonName;
        private string imageSource;
        private ICommand buttonCommand;
        private bool isChecked;
        private bool isEnabled;
        private string shortcutKeyText;

        public string ButtonName { get { return this.buttonName; } set { if (this.buttonName != value) { this.buttonName = value; this.OnPropertyChanged("ButtonName"); } } }
        public string ImageSource { get { return this.imageSource; } set { if (this.imageSource != value) { this.imageSource = value; this.OnPropertyChanged("ImageSource"); } } }
        /// <summary>
        /// Commands are compared by reference, so a different instance always notifies, even if it
        /// behaves the same.
        /// </summary>
        public ICommand ButtonCommand { get { return this.buttonCommand; } set { if (!ReferenceEquals(this.buttonCommand, value)) { this.buttonCommand = value; this.OnPropertyChanged("ButtonCommand"); } } }
        public bool IsChecked { get { return this.isChecked; } set { if (this.isChecked != value) { this.isChecked = value; this.OnPropertyChanged("IsChecked"); } } }
        public bool IsEnabled { get { return this.isEnabled; } set { if (this.isEnabled != value) { this.isEnabled = value; this.OnPropertyChanged("IsEnabled"); } } }
        public string ShortcutKeyText { get { return this.shortcutKeyText; } set { if (this.shortcutKeyText != value) { this.shortcutKeyText = value; this.OnPropertyChanged("ShortcutKeyText"); } } }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local first, so a subscriber removed on another thread
            // between the check and the call cannot leave it null.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    public class ViewerToolBoxViewModel : ViewModelBase
    {
        #region Private Fields

        private readonly ToolButtonDefinition moveButton;
        private readonly ToolButtonDefinition rulerButton;
        private readonly MainWindowViewModel mainWindowViewModel;

        private ILayer currentLayer;
        private ViewerControlViewModelBase viewerControlViewModel;
        #endregion Private Fields

        #region Constructor

        /// <summary>
        /// mainWindowViewModel must not be null: it is subscribed to here and read by UpdateState
        /// before the constructor returns.
        /// </summary>
        public ViewerToolBoxViewModel(IPerseusApplication application, MainWindowViewModel mainWindowViewModel)
        {
            this.Application = application;
            this.mainWindowViewModel = mainWindowViewModel;
            // This subscription is how the ruler command learns that an alignment has started or
            // ended.
            this.mainWindowViewModel.PropertyChanged += mainWindowViewModel_PropertyChanged;
            this.ToolBarItems = new List<ToolButtonDefinition>();

            // The move tool starts checked. Each button's command comes from the lazily built
            // command properties, so both commands exist once construction is done.
            this.moveButton = new ToolButtonDefinition() { ButtonName = "Move & Resize Tool", ImageSource = "/Rendario.Applications.Perseus.ViewModels;component/Images/MoveToolIcon2.png", ButtonCommand = this.MoveToolCommand, IsEnabled = true, IsChecked = true };
            this.rulerButton = new ToolButtonDefinition() { ButtonName = "Measurement Tool", ImageSource = "/Rendario.Applications.Perseus.ViewModels;component/Images/RulerIcon2.png", ButtonCommand = this.RulerToolCommand, IsEnabled = true };

            this.ToolBarItems.Add(this.moveButton);
            this.ToolBarItems.Add(this.rulerButton);

            // Sets the ruler command's enabled state from the main window before any button is
            // used.
            this.UpdateState();
        }

        #endregion Constructor

        #region Public Properties

        public ILayer CurrentLayer
        {
            get
            {
                return this.currentLayer;
            }
            set
            {
                // Reference comparison; UpdateState runs before the notification, although its
                // result depends only on the main window's alignment flag.
                if (!ReferenceEquals(value, this.currentLayer))
                {
                    this.currentLayer = value;
                    this.UpdateState();
                    base.OnPropertyChanged("CurrentLayer");
                }
            }
        }

        public ViewerControlViewModelBase ViewerControlViewModel
        {
            get
            {
                return this.viewerControlViewModel;
            }
            set
            {
                if (this.viewerControlViewModel != value)
                {
                    // The handler moves from the old view model to the new one, so only the
                    // current one can trigger UpdateState.
                    if (viewerControlViewModel != null)
                    {
                        viewerControlViewModel.PropertyChanged -= viewerControlViewModel_PropertyChanged;
                    }

                    this.viewerControlViewModel = value;

                    if (viewerControlViewModel != null)
                    {
                        viewerControlViewModel.PropertyChanged += viewerControlViewModel_PropertyChanged;
                    }

                    this.UpdateState();
                }
            }
        }

        private void viewerControlViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // GetProperty looks the name up by reflection; if no public property of that name
            // exists it returns null, and reading Name then throws NullReferenceException. An
            // AlignmentMode change only triggers a recheck, because UpdateState reads the main
            // window's flag.
            if (e.PropertyName == typeof(ViewerControlViewModel).GetProperty("AlignmentMode").Name)
            {
                UpdateState();
            }
        }

        private void mainWindowViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Same lookup pattern; this is the flag that UpdateState actually reads.
            if (e.PropertyName == typeof(MainWindowViewModel).GetProperty("AlignmentInProgress").Name)
            {
                UpdateState();
            }
        }

        private void UpdateState()
        {
            // The ruler can be chosen only while no alignment is in progress; the move tool is
            // never disabled here.
            this.RulerToolCommand.SetCanExecute(!mainWindowViewModel.AlignmentInProgress);
        }

        #endregion Public Properties

        #region Public Methods

        #region ToolSelected event

        public event EventHandler<ToolSelectedEventArgs> ToolSelected;

        private void OnToolSelected(ViewerTool tool)
        {
            // The buttons are updated before subscribers hear of the new tool.
            this.ChangeTool(tool);

            EventHandler<ToolSelectedEventArgs> handler = this.ToolSelected;
            if (handler != null)
            {
                handler(this, new ToolSelectedEventArgs() { ViewerTool = tool });
            }
        }

        #endregion ToolSelected event   

        #endregion Public Methods

        #region Public Properties

        /// <summary>
        /// The move and ruler buttons, in that order, for a toolbar to bind to.
        /// </summary>
        public List<ToolButtonDefinition> ToolBarItems { get; private set; }

        #endregion Public Properties

        #region Commands

        private RelayCommand rulerToolCommand = null;
        public RelayCommand RulerToolCommand
        {
            get
            {
                // Typed as RelayCommand, unlike MoveToolCommand, so UpdateState can call
                // SetCanExecute on it.
                return this.rulerToolCommand ??
                    (this.rulerToolCommand = new RelayCommand(param => this.OnToolSelected(ViewerTool.Ruler)));
            }
        }

        private ICommand moveToolCommand = null;
        public ICommand MoveToolCommand
        {
            get
            {
                return this.moveToolCommand ??
                    (this.moveToolCommand = new RelayCommand(param => this.OnToolSelected(ViewerTool.MoveResize)));
            }
        }

        #endregion Commands

        public IPerseusApplication Application { get; private set; }

        /// <summary>
        /// Public, so other code can change the highlighted button without raising ToolSelected.
        /// </summary>
        public void ChangeTool(ViewerTool tool)
        {

            // Only the chosen button is set checked; this method does not change the other
            // button's IsChecked.
            switch (tool)
            {
                case ViewerTool.MoveResize:
                    this.moveButton.IsChecked = true;
                    break;
                case ViewerTool.Ruler:
                    this.rulerButton.IsChecked = true;
                    break;
                // Any other tool leaves both buttons as they are.
                default:
                    break;
            }
        }
    }
}
