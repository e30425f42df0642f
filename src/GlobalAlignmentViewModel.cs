using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class GlobalAlignmentViewModel : AlignmentControlViewModelBase
    {
        private readonly IPerseusApplication perseusApplication;

        private readonly ViewerControlViewModel mainViewerViewModel;

        private MainWindowViewModel mainWindowViewModel;

        private bool setProjectAlignmentStatus;

        /// <summary>
        /// list of points (microscope m, reference m) used in the last alignment
        /// </summary>
        private IList<PointMapping> previousPoints;

        public static GlobalAlignmentViewModel CreateGlobalAlignmentViewModel(IPerseusApplication application, MainWindowViewModel mainViewModel)
        {
            return new GlobalAlignmentViewModel(application, mainViewModel);
        }

        /// <summary>
        /// construct using a reference to IPerseusApplication and
        /// a reference to the MainWindow ViewModel for the image viewer
        /// </summary>
        public GlobalAlignmentViewModel(IPerseusApplication perseusApplication, MainWindowViewModel mainViewModel)
            : base(perseusApplication, mainViewModel)
        {
            CancelEnabled = true;
            CloseEnabled = true;
            CanPlacePoints = true; 
            mainViewerViewModel = mainViewModel.ViewerControlViewModel;
            mainWindowViewModel = mainViewModel;

            this.perseusApplication = perseusApplication;
        }

        /// <summary>
        /// start global alignment using the target layers
        /// </summary>
        /// <param name="targetLayers">target layers for this global alignment</param>
        /// <param name="numPoints">number of points in the data set</param>
        /// <param name="points">a list of point data for the alignment points; if null reset points</param>
        /// <param name="setStatus">set project alignment status to "aligned" </param>
        public void BeginGlobalAlignment(IList<ILayer> targetLayers, int numPoints, IList<PointMapping> points, bool setStatus)
        {
            // get the current project
            if (this.perseusApplication.ProjectManager.CurrentProject == null)
            {
                return;
            }

            // A null target list means every layer in the project. Groups are flattened to leaf
            // layers, so group layers themselves are never stored in Data.
            if (targetLayers == null)
            {
                // create a list of all layers in the project
                var layers = new List<ILayer>();
                foreach (var l in this.perseusApplication.ProjectManager.CurrentProject.LayerGroups)
                {
                    // add all the layers in these groups
                    FillStaleList(layers, l);
                }

                targetLayers = layers;
            }

            // store layers to be modified with alignment info
            this.DataProject = this.PerseusApplication.ProjectManager.CurrentProject;
            // Data decides which layers ApplyAlignmentAllLayers and the flip methods touch. It is
            // cleared again at the end of EndGlobalAlignment.
            this.Data = targetLayers;

            // start alignment
            this.InitializeAlignmentMode(numPoints, AlignmentMode.Global);

            // give the main viewer the selected layers for highlighting
            this.mainViewerViewModel.LayerIgnoreList = targetLayers;
            // Stored here and read only when the alignment is accepted in EndGlobalAlignment.
            this.setProjectAlignmentStatus = setStatus;

            if (points != null)
            {
                // Only points[0] is read unconditionally, so a non-null list must hold at least
                // one mapping. A second and third pair are used only when present. The reference
                // coordinate goes to this view and the microscope coordinate goes to the main
                // viewer.
                this.AlignmentPoint1 = new Point(points[0].ReferenceD.X, points[0].ReferenceD.Y);
                this.mainViewerViewModel.AlignmentPoint1 = new Point(points[0].MicroscopeD.X, points[0].MicroscopeD.Y);
                if (points.Count > 1)
                {
                    this.AlignmentPoint2 = new Point(points[1].ReferenceD.X, points[1].ReferenceD.Y);
                    this.mainViewerViewModel.AlignmentPoint2 = new Point(points[1].MicroscopeD.X, points[1].MicroscopeD.Y);
                }

                if (points.Count > 2)
                {
                    this.AlignmentPoint3 = new Point(points[2].ReferenceD.X, points[2].ReferenceD.Y);
                    this.mainViewerViewModel.AlignmentPoint3 = new Point(points[2].MicroscopeD.X, points[2].MicroscopeD.Y);
                }
            }
            else
            {
                // With no points, both views get the same default triangle: the origin, 0.01 along
                // X and 0.01 along Y. These are the units FromPointMeters is given, so that is a
                // 0.01 by 0.01 spread.
                this.AlignmentPoint1 = new Point(0.0, 0.0);
                this.AlignmentPoint2 = new Point(0.01, 0.0);
                this.AlignmentPoint3 = new Point(0.0, 0.01);
                this.mainViewerViewModel.AlignmentPoint1 = new Point(0.0, 0.0);
                this.mainViewerViewModel.AlignmentPoint2 = new Point(0.01, 0.0);
                this.mainViewerViewModel.AlignmentPoint3 = new Point(0.0, 0.01);
            }

            // the ratio of pixels units to meters should be the same for the both views

            // construct a rectangle slightly bigger than the selection made 
            FovRectangle fov = FovRectangle.FromPointMeters(new Point(this.AlignmentPoint1.X, this.AlignmentPoint1.Y), new Point(this.AlignmentPoint2.X, this.AlignmentPoint2.Y));

            // Inflate is called with the rectangle's own width and height, which grows it around
            // the span of points 1 and 2. With default points, FromPointMeters receives (0,0) and
            // (0.01,0). Point 3 never takes part in the field of view.
            fov.Inflate(fov.Width, fov.Height);
            if (PerseusApplication.ActiveMicroscopeManager != null)
            {
                // The stage rotation from the microscope is used when a manager is active. If R
                // has no value, GetValueOrDefault yields the type's default.
                fov.Angle = PerseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault();
            }
            else
            {
                // With no microscope manager, the angle falls back to an empty angle. This branch
                // converts it with ToBase, and the matching branch for the main viewer below
                // assigns Angle.Empty directly.
                fov.Angle = Rendario.Types.Angle.Empty.ToBase();
            }

            CurrentFieldOfView = fov;

            // construct a rectangle slightly bigger than the selection made 
            fov = FovRectangle.FromPointMeters(new Point(mainViewerViewModel.AlignmentPoint1.X, mainViewerViewModel.AlignmentPoint1.Y), new Point(mainViewerViewModel.AlignmentPoint2.X, mainViewerViewModel.AlignmentPoint2.Y));

            fov.Inflate(fov.Width, fov.Height);
            if (PerseusApplication.ActiveMicroscopeManager != null)
            {
                fov.Angle = PerseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault();
            }
            else
            {
                fov.Angle = Angle.Empty;
            }

            mainViewerViewModel.CurrentFieldOfView = fov;
        }

        /// <summary>
        /// end the global alignment engine, pass in a flag that indicates user cancelled
        /// </summary>
        /// <param name="cancelled"></param>
        public void EndGlobalAlignment(bool cancelled)
        {
            // reset the mainwindow viewer model
            this.mainViewerViewModel.AlignmentMode = AlignmentMode.None;
            // The main viewer is reset before the points are read or applied, and it is reset on
            // both the accept and the cancel path.
            this.mainViewerViewModel.AlignmentPoint1Enabled = false;
            this.mainViewerViewModel.AlignmentPoint2Enabled = false;
            this.mainViewerViewModel.AlignmentPoint3Enabled = false;
            this.mainViewerViewModel.LayerIgnoreList = null;    // resume showing all layers

            if (!cancelled)
            {
                // The points are read before Data is cleared below. ApplyAlignmentAllLayers
                // filters on Data, so clearing it first would break that lookup.
                var points = this.GetPointList();

                // apply the alignment to the layers
                this.ApplyAlignmentAllLayers(points, null);

                // keep a copy of the points
                this.previousPoints = this.GetPointList();

                if (this.setProjectAlignmentStatus)
                {
                    // Assumes a project is still open. BeginGlobalAlignment returned early when it
                    // was not.
                    perseusApplication.ProjectManager.CurrentProject.SetAlignedStatus();
                }

                this.OnFinished();
            }
            else
            {
                this.OnCancelled();
            }

            // State is cleared only after the events fire, so Finished and Cancelled handlers can
            // still see Data and DataProject.
            this.Data = null;
            this.DataProject = null;

            this.CurrentLayer = null;
            this.AlignmentMode = AlignmentMode.None;
            this.AlignmentPoint1Enabled = false;
            this.AlignmentPoint2Enabled = false;
            this.AlignmentPoint3Enabled = false;
        }

        /// <summary>
        /// re-align the selected layers with the parameters from the last alignment
        /// ok to realign on top of a prior alignment
        /// </summary>
        /// <param name="layers">list of selected layers</param>
        protected override void Realign(IList<ILayer> layers)
        {
            // align the changed data
            this.BeginGlobalAlignment(layers, this.previousPoints.Count, this.previousPoints, true);
        }

        /// <summary>
        /// get all tile layers in the group and its sub groups
        /// </summary>
        /// <param name="group">top level layergroup for the search</param>
        /// <param name="outLayers">list in which to store the results</param>
        private void GetAllTileLayers(LayerGroup group, IList<TileLayer> outLayers)
        {
            foreach (ILayer layer in group.Layers)
            {
                if (layer is LayerGroup)
                {
                    // add all the layers in these groups
                    this.GetAllTileLayers(layer as LayerGroup, outLayers);
                }
                else if (layer is TileLayer)
                {
                    outLayers.Add(layer as TileLayer);
                }
            }
        }

        /// <summary>
        /// apply an alignment to all layers in the project
        /// </summary>
        /// <param name="points"></param>
        /// <param name="description"></param>
        protected void ApplyAlignmentAllLayers(IList<PointMapping> points, string description)
        {
            // The walk covers the whole project tree, but only layers found in Data are changed.
            // The cast to LayerGroup throws if a top-level entry is not a group.
            foreach (LayerGroup l in this.PerseusApplication.ProjectManager.CurrentProject.LayerGroups)
            {
                // add all the layers in these groups
                this.ApplyAlignmentAllLayers(l, points, description);
            }
        }

        /// <summary>
        /// apply alignment to all visible layers of the group that are
        /// part of the alignment data
        /// </summary>
        /// <param name="group">layer group with the layers in it</param>
        /// <param name="points">points of the alignment</param>
        /// <param name="description">alignment desc</param>
        private void ApplyAlignmentAllLayers(LayerGroup group, IList<PointMapping> points, string description)
        {
            foreach (ILayer layer in group.Layers)
            {
                if (layer is LayerGroup)
                {
                    // add all the layers in these groups
                    this.ApplyAlignmentAllLayers(layer as LayerGroup, points, description);
                }
                else if (layer is IVisibleLayer)
                {
                    // Only leaf visible layers are matched against Data, since nested groups are
                    // recursed into rather than checked.
                    if (this.Data.Contains(layer))
                    {
                        this.ApplyAlignmentToLayer(layer as IVisibleLayer, points, description);
                    }
                }
            }
        }

        /// <summary>
        /// fill a list with the layer, or with all layers inside it if it is a layer group
        /// </summary>
        /// <param name="staleDataList">list in which to store the results</param>
        /// <param name="layer"></param>
        protected static void FillStaleList(IList<ILayer> staleDataList, ILayer layer)
        {
            // The search recurses through nested groups of any depth. Only non-group layers are
            // added, in tree order, and duplicates are not filtered out.
            if (layer is LayerGroup)
            {
                LayerGroup lg = (LayerGroup)layer;
                foreach (ILayer tl in lg.Layers)
                {
                    FillStaleList(staleDataList, tl);
                }
            }
            else
            {
                staleDataList.Add(layer);
            }
        }

        /// <summary>
        /// CancelCommand was fired
        /// </summary>
        protected override void Cancel()
        {
            // do the EndAlignment command, which will cancel the alignment not accept it
            this.EndGlobalAlignment(true);
        }

        /// <summary>
        /// CloseCommand was fired
        /// </summary>
        protected override void Close()
        {
            // do the EndAlignment continuation code, which will accept the alignment
            this.EndGlobalAlignment(false);
        }

        /// <summary>
        /// one of the view did flip vertically
        /// </summary>
        protected override void FlipVertical()
        {
            // Data is null outside an active alignment, so a flip at that time would throw.
            // Non-visible layers are skipped.
            foreach (ILayer layer in this.Data)
            {
                if (layer is IVisibleLayer)
                {
                    var visibleLayer = (IVisibleLayer)layer;
                    this.FlipVertical(visibleLayer);
                }
            }
        }

        /// <summary>
        /// one of the views flipped horiztonally
        /// </summary>
        protected override void FlipHorizontal()
        {
            foreach (ILayer layer in this.Data)
            {
                if (layer is IVisibleLayer)
                {
                    var visibleLayer = (IVisibleLayer)layer;
                    this.FlipHorizontal(visibleLayer);
                }
            }
        }

        /// <summary>
        /// Left empty on purpose: the layers are changed only through ApplyAlignmentToLayer and the
        /// flip methods.
        /// </summary>
        protected override void UpdateData()
        {
        }

        /// <summary>
        /// fires when alignment is ended
        /// </summary>
        public event EventHandler Finished;

        /// <summary>
        /// fires when alignment is cancelled and layers are restored to before  alignment
        /// </summary>
        public event EventHandler Cancelled;

        /// <summary>
        /// fire alignment finished
        /// </summary>
        protected void OnFinished()
        {
            // The delegate is copied to a local so that a handler removed between the null check
            // and the call cannot cause a null invocation.
            var handler = Finished;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// fire alignment cancelled
        /// </summary>
        protected void OnCancelled()
        {
            // Same local-copy pattern as OnFinished.
            var handler = Cancelled;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
