/*
 * Shows one sample area of a holder in the UI and offers three actions on it: centering the view,
 * driving the stage to the area's center, and creating a tile set that covers the area. Positions
 * come from the sample area in holder coordinates and are turned into stage coordinates by the
 * holder layer, using the stage's current rotation angle. The constructor stores every dependency
 * and fetches the selection service once. The commands are built on first read and then reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Common.Quantities;
using Rendario.Types;
using Angle = Rendario.Common.Quantities.Angle;
using Point = System.Windows.Point;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class SampleAreaViewModel : ViewModelBase
    {
        /// <summary>
        /// Index given by the creator; only used to build the fallback display name.
        /// </summary>
        private int position;
        private string name;
        private HolderLayer holderLayer;
        private ISelectionServiceHandler selectionServiceHandler;

        public string Name
        {
            // The name is worked out on first read and cached, so a later change to
            // SampleArea.Name is not shown. With a blank area name and position 3 the result is
            // "Sample area3", with no space.
            get
            {
                if (name == null)
                {
                    if (string.IsNullOrWhiteSpace(SampleArea.Name))
                    {
                        name = "Sample area" + position;
                    }
                    else
                    {
                        name = SampleArea.Name;
                    }
                }
                return name;
            }
        }
        public SampleAreaDefinition SampleArea { get; private set; }
        public IPerseusApplication Application { get; private set; }
        public MainWindowViewModel MainWindowViewModel { get; private set; }

        public ICommand CenterViewCommand
        {
            get
            {
                if (centerViewCommand == null)
                {
                    // Raises CenterView with this instance; whoever subscribes decides how the
                    // view moves.
                    centerViewCommand = new RelayCommand(o => OnCenterView());
                }
                return centerViewCommand;
            }
        }
        private ICommand centerViewCommand;

        public event Action<SampleAreaViewModel> CenterView;

        public ICommand DriveStageToCommand
        {
            get
            {
                if (driveStageToCommand == null)
                {
                    driveStageToCommand = new RelayCommand(param => DriveStageTo());
                }
                return driveStageToCommand;
            }
        }
        private ICommand driveStageToCommand;

        private static Angle GetAngle(IPerseusApplication application)
        {
            // When the stage reports no rotation value, the holder-to-stage transform uses an
            // angle of zero.
            Base.Types.Angle? angle = application.ActiveMicroscopeManager.CurrentStagePosition.R;
            if (!angle.HasValue)
            {
                return new Angle(0.0);
            }
            else
            {
                return angle.Value.ToQuantity();
            }
        }
        
        public ICommand AddTileSetCommand
        {
            get
            {
                if (addTileSetCommand == null)
                {
                    addTileSetCommand = new RelayCommand(param => AddTileSet());
                }
                return addTileSetCommand;
            }
        }
        private ICommand addTileSetCommand;

        private void DriveStageTo()
        {
            // The area's center is converted from holder to stage coordinates at the current stage
            // angle, and the active microscope manager is asked to move there.
            var stagePosition = holderLayer.HolderToStageCurrent(SampleArea.GetCenter(), GetAngle(Application));

            Application.ActiveMicroscopeManager.MoveToAsync(this, stagePosition.ToBase());
        }

        private void AddTileSet()
        {
            LayerGroup layerGroup = null;
            
            // When at least one project group allows creating layers, the user picks a group.
            // Otherwise a new group is given a unique name based on "Layer", added to the project
            // and selected.
            List<LayerGroup> layerGroups = Application.ProjectManager.CurrentProject.LayerGroups.Where(layerGroup1 => layerGroup1.Permissions.HasFlag(Base.Interfaces.LayerPermission.CreateLayer)).ToList();
            if(layerGroups.Count >= 1)
            {
                layerGroup = this.OnRequestSelectLayerGroup("Select layer group for new tile set", Application.ProjectManager.CurrentProject);
            }
            else
            {
                LayerGroup newLayerGroup = new LayerGroup { DisplayName = "Layer" };
                Application.ProjectManager.CurrentProject.AssignUniqueLayerName(null, newLayerGroup, true);
                Application.ProjectManager.CurrentProject.LayerGroups.Add(newLayerGroup);

                ISelectionServiceHandler newSelectionServiceHandler = this.Application.ServiceContainer.GetService<ISelectionServiceHandler>();
                newSelectionServiceHandler.Select(newLayerGroup);

                layerGroup = newLayerGroup;
            }

            // If no group came back from the prompt, or the group forbids creating layers, the
            // action ends with nothing created.
            if (layerGroup != null && layerGroup.Permissions.HasFlag(Base.Interfaces.LayerPermission.CreateLayer))
            {
                var tilesetDialogResults = PromptForNewTileLayer();

                if (tilesetDialogResults.Ok)
                {
                    var boundingRectangle = Base.Types.FovRectangle.FromTopLeft(SampleArea.Location, SampleArea.Shape.ToSizeLength());

                    Point[] vertices;

                    // Order matters: indices 0 to 3 are the top-left, top-right, bottom-right and
                    // bottom-left corners, and index 4 is the area's center; the two branches
                    // below read them by position.
                    vertices = new Point[]
                        {
                            new Point(boundingRectangle.Left.Meters, boundingRectangle.Top.Meters),
                            new Point(boundingRectangle.Right.Meters, boundingRectangle.Top.Meters),
                            new Point(boundingRectangle.Right.Meters, boundingRectangle.Bottom.Meters),
                            new Point(boundingRectangle.Left.Meters, boundingRectangle.Bottom.Meters),
                            new Point(SampleArea.GetCenter().X.RawValue, SampleArea.GetCenter().Y.RawValue)
                        };

                    // All five points move to stage coordinates together, so the corners and the
                    // center share the same rotation.
                    vertices = holderLayer.HolderToStageCurrent(vertices, GetAngle(Application));

                    Base.Types.FovRectangle newBoundingRectangle;

                    // A rectangle takes its outline from its four transformed corners; any other
                    // shape gets a square around the transformed center.
                    if (SampleArea.Shape.ShapeType == ShapeTypeEnum.Rectangle)
                    {
                        newBoundingRectangle = Base.Types.FovRectangle.FromPointMeters(vertices.Take(4).ToArray());
                    }
                    else
                    {
                        var center = vertices[4];
                        // The side of the square is the longer of the two edges that meet at
                        // corner 1. For edges of 0.004 m and 0.003 m the diameter is 0.004 m and
                        // the radius 0.002 m.
                        var diameter = Math.Max(Distance(vertices[0], vertices[1]), Distance(vertices[1], vertices[2]));
                        var radius = diameter / 2.0;

                        var topleft = new PointLength(center.X - radius, center.Y + radius, LinearUnit.Meters);
                        var size = new SizeLength(diameter, diameter, LinearUnit.Meters);

                        newBoundingRectangle = Base.Types.FovRectangle.FromTopLeft(topleft, size);
                    }

                    // The new layer is placed at the center of the computed outline and given its
                    // size. It uses the name, template and tile layer manager chosen in the
                    // dialog, and is selected afterwards.
                    TileLayer tileLayer = Application.TileLayerManager.CreateNewTileLayer(
                                                    tilesetDialogResults.TileLayerManager,
                                                    layerGroup,
                                                    tilesetDialogResults.TileLayerName,
                                                    newBoundingRectangle.GetCenterAsPointLength(),
                                                    newBoundingRectangle.GetAsSizeLength(),
                                                    tilesetDialogResults.TileSetTemplate,
                                                    null
                                                    );

                    selectionServiceHandler.Select(tileLayer);
                }
            }
        }

        /// <summary>
        /// Straight-line distance between two points; from (0, 0) to (3, 4) it gives 5.
        /// </summary>
        static Double Distance(Point point1, Point point2)
        {
            return Math.Sqrt(Math.Pow(point1.X - point2.X, 2.0) + Math.Pow(point1.Y - point2.Y, 2.0));
        }

        #region Private Implementation

        private void OnCenterView()
        {
            var handler = CenterView;
            if (handler != null)
            {
                handler(this);
            }
        }

        #endregion Private Implementation

        public SampleAreaViewModel(IPerseusApplication perseusApplication, MainWindowViewModel mainWindowViewModel, HolderLayer holderLayer, 
                                        SampleAreaDefinition sampleArea, int position) : base()
        {
            this.SampleArea = sampleArea;
            this.position = position;
            this.Application = perseusApplication;
            this.holderLayer = holderLayer;
            this.MainWindowViewModel = mainWindowViewModel;
            // The selection service is looked up once here and reused when a new tile layer is
            // selected.
            this.selectionServiceHandler = perseusApplication.ServiceContainer.GetService<ISelectionServiceHandler>();
        }

    }
}
