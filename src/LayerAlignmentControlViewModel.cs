using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Angle = Rendario.Types.Angle;
using System.Linq;
using System;

namespace Rendario.Applications.Perseus.ViewModels
{
    /// <summary>
    /// View model for aligning one image layer to the microscope stage with up to three point
    /// pairs. Layer-side points go to this view model and microscope-side points go to the main
    /// viewer, both turned by the same stage rotation.
    /// </summary>
    public class LayerAlignmentControlViewModel : AlignmentControlViewModelBase
    {
        #region Private Members

        /// <summary>
        /// Reference to the main viewer view model.
        /// </summary>
        private readonly ViewerControlViewModel mainViewerViewModel;

        private readonly MainWindowViewModel mainWindowViewModel;

        private IVisibleLayer aligningLayer;

        #endregion
        #region public static methods
        /// <summary>
        /// Creates the layer alignment control view model.
        /// </summary>
        /// <param name="application">The perseus application.</param>
        /// <param name="mainViewModel">The main window view model.</param>
        /// <returns></returns>
        public static LayerAlignmentControlViewModel CreateLayerAlignmentControlViewModel(IPerseusApplication application, MainWindowViewModel mainViewModel)
        {
            return new LayerAlignmentControlViewModel(application, mainViewModel);
        }

        #endregion
        #region public constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LayerAlignmentControlViewModel"/> class.
        /// </summary>
        /// <param name="perseusApplication">The perseus application.</param>
        /// <param name="mainViewModel">The main window view model.</param>
        public LayerAlignmentControlViewModel(IPerseusApplication perseusApplication, MainWindowViewModel mainViewModel)
            : base(perseusApplication, mainViewModel)
        {
            this.mainWindowViewModel = mainViewModel;
            this.mainViewerViewModel = mainViewModel.ViewerControlViewModel;

        }

        #endregion
        #region public methods
        /// <summary>
        /// Launches this layer alignment control.
        /// </summary>
        /// <param name="layer">The layer.</param>
        /// <param name="alignPoints">The alignment points to start from, or null.</param>
        /// <param name="numAlignmentPoints">The number of alignment points.</param>
        public void StartLayerAlignment(IVisibleLayer layer, IList<PointMapping> alignPoints, int numAlignmentPoints)
        {

            // The caller's count is used unless no starting points were given and the layer's
            // transform history has a positive point count, which then takes over.
            var numAlignPoints = numAlignmentPoints;
            if (alignPoints == null)
            {
                var layerTransformPoints = layer.TransformHistory.LatestNumberOfPoints();
                if (layerTransformPoints > 0)
                {
                    numAlignPoints = layerTransformPoints;
                }
            }
            // Alignment mode is set up before AlignLayer, which then fills in the point positions.
            this.InitializeAlignmentMode(numAlignPoints, AlignmentMode.Local);
            AlignLayer(layer, alignPoints);
        }

        /// <summary>
        /// Begin an alignment of a Layer, including initializing the view so that the panes are displayed at the correct locations for the Layer.
        /// </summary>
        /// <param name="layer"></param>
        public void AlignLayer(IVisibleLayer layer, IList<PointMapping> alignPoints)
        {
            aligningLayer = layer;

            aligningLayer.Visible = true;

            CurrentLayer = aligningLayer;

            /* need the three points of the alignment triangle to be displayed as relevant points in the main viewer view model. */
            var viewBounds = aligningLayer.GetVisibleBounds();
            // Default triangle: the origin, a quarter of the visible width along X, and a quarter
            // of the height along Y. For a layer 0.0008 m wide the second point sits at 0.0002 m.
            var layerPointOne = new Point(0, 0);
            var layerPointTwo = new Point(viewBounds.Width.Meters / 4, 0);
            var layerPointThree = new Point(0, viewBounds.Height.Meters / 4);
            var microscopePointOne = new Point(0, 0);
            var microscopePointTwo = new Point(viewBounds.Width.Meters / 4, 0);
            var microscopePointThree = new Point(0, viewBounds.Height.Meters / 4);

            // A non-null list must hold at least one mapping, since index 0 is read
            // unconditionally. With one or two mappings, the remaining corners keep their
            // defaults.
            if (alignPoints != null)
            {
                layerPointOne = alignPoints[0].ReferenceD;
                microscopePointOne = alignPoints[0].MicroscopeD;
                if (alignPoints.Count > 1)
                {
                    layerPointTwo = alignPoints[1].ReferenceD;
                    microscopePointTwo = alignPoints[1].MicroscopeD;
                }
                if (alignPoints.Count > 2)
                {
                    layerPointThree = alignPoints[2].ReferenceD;
                    microscopePointThree = alignPoints[2].MicroscopeD;
                }
            }
            else
            {
                // With no history, or fewer than three stored points, the missing corners keep
                // their defaults.
                var points = aligningLayer.TransformHistory.LatestPoints();
                if (points != null)
                {
                    if (points.Count > 0)
                    {
                        layerPointOne = points[0].ReferenceD;
                        microscopePointOne = points[0].MicroscopeD;
                    }
                    if (points.Count > 1)
                    {
                        layerPointTwo = points[1].ReferenceD;
                        microscopePointTwo = points[1].MicroscopeD;
                    }
                    if (points.Count > 2)
                    {
                        layerPointThree = points[2].ReferenceD;
                        microscopePointThree = points[2].MicroscopeD;
                    }
                }
            }


            // A new Matrix is the identity, so without a connected microscope the points pass
            // through unchanged.
            var stageRotationMatrix = new Matrix();

            //see if we are connected to a microscope
            if (PerseusApplication.ActiveMicroscopeManager != null && PerseusApplication.ActiveMicroscopeManager.IsConnected)
            {
                //if we are, generate the matrix that accounts for the rotation of the stage relative to the microscope.
                stageRotationMatrix = this.GenerateStageRotationMatrix();
            }

            // Both point sets must use the same matrix so the layer and viewer triangles stay in
            // step.
            var layerPoints = new[] { layerPointOne, layerPointTwo, layerPointThree };
            //this method modifies the array in place, so no need for assignment.
            stageRotationMatrix.Transform(layerPoints);
            AlignmentPoint1 = layerPoints[0];
            AlignmentPoint2 = layerPoints[1];
            AlignmentPoint3 = layerPoints[2];

            //Set up the main viewer to display the alignment points
            var microscopePoints = new[] { microscopePointOne, microscopePointTwo, microscopePointThree };
            stageRotationMatrix.Transform(microscopePoints);

            mainViewerViewModel.AlignmentPoint1 = microscopePoints[0];
            mainViewerViewModel.AlignmentPoint2 = microscopePoints[1];
            mainViewerViewModel.AlignmentPoint3 = microscopePoints[2];

            /* Don't draw the layer currently being aligned. */
            mainViewerViewModel.LayerIgnoreList = new List<ILayer>() { aligningLayer };

            /* turn on the Close and Cancel buttons. */
            CloseEnabled = true;
            CancelEnabled = true;

            /* enable points to be placed */
            CanPlacePoints = true;

            /* Center the view on the layer. */
            CenterOnCurrentLayer();

        }


        /// <summary>
        /// Generates the stage rotation matrix.
        /// </summary>
        /// <returns></returns>
        private Matrix GenerateStageRotationMatrix()
        {
            Angle stageAngle;
            /* if we have a connection to a microscope */
            if (PerseusApplication.ActiveMicroscopeManager != null)
            {
                //get its stage rotation (the value is in radians).
                stageAngle = new Angle(PerseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault().Radians,
                                       AngleUnit.Radians);

            }
            else
            {
                //set the angle to 0 degrees.
                stageAngle = Angle.Empty;
            }

            //generate a matrix
            var matrix = new Matrix();

            //which rotates the points by the layer's rotation - the stage angle, because stage angle is negative in these coordinates.
            matrix.Rotate((aligningLayer.Angle - stageAngle).GetValue(AngleUnit.Degrees));

            return matrix;
        }



        #endregion
        #region protected methods
        /// <summary>
        /// Cancels and closes this layer alignment.
        /// </summary>
        protected override void Cancel()
        {
            EndAlignment(true);
        }

        private IList<PointMapping> previousPoints;

        /// <summary>
        /// Ends this layer alignment, applying it unless it was canceled.
        /// </summary>
        private void EndAlignment(bool canceled)
        {
            // The viewer leaves alignment mode and draws the layer again whether or not the
            // alignment was canceled.
            mainViewerViewModel.LayerIgnoreList = null;
            mainViewerViewModel.AlignmentMode = AlignmentMode.None;
            mainViewerViewModel.AlignmentPoint1Enabled = false;
            mainViewerViewModel.AlignmentPoint2Enabled = false;
            mainViewerViewModel.AlignmentPoint3Enabled = false;

            if(!canceled)
            {
                // The alignment is applied before Finished is raised, so handlers see the aligned
                // layer. The points are kept for a later Realign.
                ApplyAlignmentToLayer(this.aligningLayer, GetPointList(), null);
                previousPoints = GetPointList();
                OnFinished();
            }
            else
            {
                OnCancelled();
            }

            this.AlignmentMode = AlignmentMode.None;
            this.AlignmentPoint1Enabled = false;
            this.AlignmentPoint2Enabled = false;
            this.AlignmentPoint3Enabled = false;

            // State is cleared only after Finished or Cancelled is raised, so handlers can still
            // read CurrentLayer.
            this.CurrentLayer = null;
            aligningLayer = null;
            this.Data = null;
            this.DataProject = null;
        }

        

        /// <summary>
        /// Applies and Closes this layer alignment.
        /// </summary>
        protected override void Close()
        {
            
            EndAlignment(false);
        }

        protected override void Realign(IList<ILayer> layers)
        {
            // Only the first layer is realigned, using the points from the last applied alignment.
            StartLayerAlignment(layers[0] as IVisibleLayer, previousPoints, previousPoints.Count);
        }

        protected override void FlipVertical()
        {
            FlipVertical(aligningLayer);
        }

        protected override void FlipHorizontal()
        {
            FlipHorizontal(aligningLayer);
        }
        public event EventHandler Finished;
        public event EventHandler Cancelled;
        private void OnFinished()
        {
            if(Finished != null)
            {
                Finished(this, EventArgs.Empty);
            }
        }
        private void OnCancelled()
        {
            if (Cancelled != null)
            {
                Cancelled(this, EventArgs.Empty);
            }
        }
        #endregion
    }
}
