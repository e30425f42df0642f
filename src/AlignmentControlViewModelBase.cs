/*
 * Drives a point-alignment tool in which reference points placed in this single-layer viewer are
 * paired with matching points placed in the main viewer, and each pair list becomes a matrix
 * appended to a layer's transform history. InitializeAlignmentMode selects one, two or three
 * points and copies the enabled flags onto the main viewer. GetPointList builds the pairs, and
 * ApplyAlignmentToLayer and the flip helpers turn pairs or reflections into matrices, correct them
 * for stage rotation and record each applied transform in cancelHistory. Cancel and ReturnFromFine
 * first remove every recorded transform from its layer and then hand off to the subclass, while
 * Close does not undo anything itself.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.LayerManager;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.StitchManager;
using Rendario.Common.Quantities;
using Rendario.Logging;
using Rendario.Types;

namespace Rendario.Applications.Perseus.ViewModels
{
    public abstract class AlignmentControlViewModelBase : SingleLayerViewerViewModel
	{
        /// <summary>
        /// Viewer model of the main window; its AlignmentPoint1..3 are the "align" side of each
        /// mapping, and its enabled flags are kept in step with this object's.
        /// </summary>
        private readonly ViewerControlViewModel mainViewerViewModel;
        private readonly IPerseusApplication perseusApplication;
	    private MainWindowViewModel mainWindowViewModel;
        private bool onePointAlignmentEnabled;
        private bool twoPointAlignmentEnabled;
        private bool threePointAlignmentEnabled;
        private bool canPlacePoints;
	    private bool cancelEnabled;
	    private bool closeEnabled;
	    private ICommand flipVerticalCommand;
        private ICommand flipHorizontalCommand;
	    private ICommand placePoint1Command;
	    private ICommand placePoint2Command;
        private ICommand placePoint3Command;
        private ICommand placePoint1aCommand;
        private ICommand placePoint2aCommand;
        private ICommand placePoint3aCommand;
        private ICommand cancelCommand;
        private ICommand closeCommand;

        /// <summary>
        /// Subclass hooks: Cancel runs after Undo, Close runs with no undo, and Realign runs after
        /// Undo from ReturnFromFine.
        /// </summary>
        protected abstract void Cancel();

	    protected abstract void Close();

	    protected abstract void Realign(IList<ILayer> layers);

	    protected abstract void FlipVertical();

	    protected abstract void FlipHorizontal();

	    protected AlignmentControlViewModelBase(IPerseusApplication perseusApplication, MainWindowViewModel mainViewModel)
            : base(perseusApplication, mainViewModel)
		{
		    this.mainViewerViewModel = mainViewModel.ViewerControlViewModel;
            this.perseusApplication = perseusApplication;
		    mainWindowViewModel = mainViewModel;
        }

        /// <summary>
        /// Clearing cancelHistory first means transforms applied before this call can no longer be
        /// removed by Cancel or ReturnFromFine.
        /// </summary>
        protected void InitializeAlignmentMode(int numAlignmentPoints, AlignmentMode mode)
	    {

            cancelHistory.Clear();

            this.AlignmentMode = mode;

            AlignmentPoint1Enabled = true;
            // For numAlignmentPoints = 2 this gives points 1 and 2 enabled, point 3 disabled, and
            // only TwoPointAlignmentEnabled true. For values outside 1 to 3, no mode flag is set:
            // 0 enables just point 1, and 4 or more enables all three.
            AlignmentPoint2Enabled = numAlignmentPoints > 1;
            AlignmentPoint3Enabled = numAlignmentPoints > 2;

	        OnePointAlignmentEnabled = (numAlignmentPoints == 1);
            TwoPointAlignmentEnabled = (numAlignmentPoints == 2);
            ThreePointAlignmentEnabled = (numAlignmentPoints == 3);

	        // Both viewers must agree on which points are active, because GetPointList reads
	        // reference points here and align points from the main viewer.
	        mainViewerViewModel.AlignmentPoint1Enabled = AlignmentPoint1Enabled;
            mainViewerViewModel.AlignmentPoint2Enabled = AlignmentPoint2Enabled;
	        mainViewerViewModel.AlignmentPoint3Enabled = AlignmentPoint3Enabled;

            mainViewerViewModel.AlignmentMode = mode;

        }

        protected IList<PointMapping> GetPointList()
	    {
            // refPoint{n}: Points chosen on the reference image to indicate alignment.
            // alignPoint{n}: Points chosen on the other layer to indicate alignment.
            var refPoint1 = this.AlignmentPoint1;
            var refPoint2 = this.AlignmentPoint2;
            var refPoint3 = this.AlignmentPoint3;

            var alignPoint1 = this.mainViewerViewModel.AlignmentPoint1;
            var alignPoint2 = this.mainViewerViewModel.AlignmentPoint2;
            var alignPoint3 = this.mainViewerViewModel.AlignmentPoint3;

	        var points = new List<PointMapping>();

            // Point 1 is included unconditionally, so the list always holds at least one mapping,
            // and at most three.
            points.Add(new PointMapping(refPoint1, alignPoint1));

            // Only the first point is always enabled. We add the others if they're enabled too.
            if (this.AlignmentPoint2Enabled)
                points.Add(new PointMapping(refPoint2, alignPoint2));

            if (this.AlignmentPoint3Enabled)
                points.Add(new PointMapping(refPoint3, alignPoint3));
            return points;
	    }

        public bool OnePointAlignmentEnabled
        {
            get { return onePointAlignmentEnabled; }
            set
            {
                // Setting true disables points 2 and 3 on both viewers; setting false changes no
                // point flags and does not switch on another mode.
                if (onePointAlignmentEnabled != value)
                {
                    onePointAlignmentEnabled = value;
                    if (value)
                    {
                        this.AlignmentPoint2Enabled = mainViewerViewModel.AlignmentPoint2Enabled = false;
                        this.AlignmentPoint3Enabled = mainViewerViewModel.AlignmentPoint3Enabled = false;
                    }
                    OnPropertyChanged("OnePointAlignmentEnabled");
                }
            }
        }

        public bool TwoPointAlignmentEnabled
        {
            get { return twoPointAlignmentEnabled; }
            set
            {
                if (twoPointAlignmentEnabled != value)
                {
                    twoPointAlignmentEnabled = value;
                    if (value)
                    {
                       // Chained assignment sets the main viewer's flag first and copies the same
                       // value into this viewer's flag.
                       this.AlignmentPoint2Enabled= mainViewerViewModel.AlignmentPoint2Enabled = true;
                       this.AlignmentPoint3Enabled = mainViewerViewModel.AlignmentPoint3Enabled = false;
                    }
                    OnPropertyChanged("TwoPointAlignmentEnabled");
                }
            }
        }

        public bool ThreePointAlignmentEnabled
        {
            get { return threePointAlignmentEnabled; }
            set
            {
                if (threePointAlignmentEnabled != value)
                {
                    threePointAlignmentEnabled = value;
                    if (value)
                    {
                        this.AlignmentPoint2Enabled = mainViewerViewModel.AlignmentPoint2Enabled = true;
                        this.AlignmentPoint3Enabled = mainViewerViewModel.AlignmentPoint3Enabled = true;
                    }
                    OnPropertyChanged("ThreePointAlignmentEnabled");
                }
            }
        }

        public bool CanPlacePoints
        {
            get { return canPlacePoints; }
            set
            {
                if (canPlacePoints != value)
                {
                    canPlacePoints = value;
                    OnPropertyChanged("CanPlacePoints");
                }
            }
        }

        public bool CancelEnabled
        {
            get { return cancelEnabled; }
            set
            {
                if (cancelEnabled != value)
                {
                    cancelEnabled = value;
                    OnPropertyChanged("CancelEnabled");
                }
            }
        }

        public bool CloseEnabled
        {
            get { return closeEnabled; }
            set
            {
                if (closeEnabled != value)
                {
                    closeEnabled = value;
                    OnPropertyChanged("CloseEnabled");
                }
            }
        }

        public ICommand FlipVerticalCommand
        {
            // Each command is created on first access and then reused for the object's lifetime.
            get { return flipVerticalCommand ?? (flipVerticalCommand = new RelayCommand(param => FlipVertical())); }
        }

        public ICommand FlipHorizontalCommand
        {
            get { return flipHorizontalCommand ?? (flipHorizontalCommand = new RelayCommand(param => FlipHorizontal())); }
        }

        public ICommand PlacePoint1Command
        {
            get { return placePoint1Command ?? (placePoint1Command = new RelayCommand(param => PlacePoint1(param))); }
        }

        public ICommand PlacePoint2Command
        {
            get { return placePoint2Command ?? (placePoint2Command = new RelayCommand(param => PlacePoint2(param))); }
        }

        public ICommand PlacePoint3Command
        {
            get { return placePoint3Command ?? (placePoint3Command = new RelayCommand(param => PlacePoint3(param))); }
        }

        public ICommand PlacePoint1aCommand
        {
            get { return placePoint1aCommand ?? (placePoint1aCommand = new RelayCommand(param => PlacePoint1a(param))); }
        }

        public ICommand PlacePoint2aCommand
        {
            get { return placePoint2aCommand ?? (placePoint2aCommand = new RelayCommand(param => PlacePoint2a(param))); }
        }

        public ICommand PlacePoint3aCommand
        {
            get { return placePoint3aCommand ?? (placePoint3aCommand = new RelayCommand(param => PlacePoint3a(param))); }
        }

        public ICommand CancelCommand
        {
            get { return cancelCommand ?? (cancelCommand = new RelayCommand(param => CancelPrivate())); }
        }

        public ICommand CloseCommand
        {
            get { return closeCommand ?? (closeCommand = new RelayCommand(param => ClosePrivate())); }
        }

	    /// <summary>
	    /// The command parameter must be a string, because it is cast before ParseCommandParameter
	    /// converts it to a PointD; any other type throws InvalidCastException. This handler sets a
	    /// reference point on this viewer.
	    /// </summary>
	    private void PlacePoint1(object cmdParam)
        {
            PointD point = ParseCommandParameter((string)cmdParam);
            this.AlignmentPoint1 = new Point(point.X, point.Y);
        }

        private void PlacePoint2(object cmdParam)
        {
            PointD point = ParseCommandParameter((string)cmdParam);
            this.AlignmentPoint2 = new Point(point.X, point.Y);
        }

        private void PlacePoint3(object cmdParam)
        {
            PointD point = ParseCommandParameter((string)cmdParam);
            this.AlignmentPoint3 = new Point(point.X, point.Y);
        }

	    /// <summary>
	    /// The "a" variants set the matching point on the main viewer instead, and are virtual so
	    /// subclasses can add to or replace that behaviour.
	    /// </summary>
	    protected virtual void PlacePoint1a(object cmdParam)
	    {
	        PointD point = ParseCommandParameter((string)cmdParam);
	        mainViewerViewModel.AlignmentPoint1 = new Point(point.X, point.Y);
	    }

	    protected virtual void PlacePoint2a(object cmdParam)
	    {
	        PointD point = ParseCommandParameter((string)cmdParam);
	        mainViewerViewModel.AlignmentPoint2 = new Point(point.X, point.Y);
	    }

	    protected virtual void PlacePoint3a(object cmdParam)
	    {
	        PointD point = ParseCommandParameter((string)cmdParam);
	        mainViewerViewModel.AlignmentPoint3 = new Point(point.X, point.Y);
	    }

        private void ClosePrivate()
        {
            Close();
        }

        /// <summary>
        /// Undo runs before Cancel, so by the time the subclass hook executes every transform
        /// recorded since the last InitializeAlignmentMode is already gone from the layers.
        /// </summary>
        private void CancelPrivate()
	    {
            Undo();
            Cancel();
	    }

	    /// <summary>
	    /// Removes the recorded transforms first, so the subclass's Realign starts from the layers'
	    /// state before this session's alignment steps.
	    /// </summary>
	    public void ReturnFromFine(IList<ILayer> layers)
	    {
	        Undo();
            Realign(layers);
	    }

	    /// <summary>
	    /// Removes the exact TransformData instances that were added, so other entries in a layer's
	    /// history stay untouched. Clearing afterwards makes a second call a no-op.
	    /// </summary>
	    private void Undo()
	    {
            foreach (var entry in cancelHistory)
	        {
	            entry.Key.TransformHistory.Remove(entry.Value);
	        }

            cancelHistory.Clear();
	    }

        /// <summary>
        /// Named for the mirror axis: M11 = -1 negates X (a mirror across the Y axis, used for
        /// horizontal flips), and M22 = -1 negates Y (used for vertical flips).
        /// </summary>
        protected readonly static Matrix YReflectionMatrix = new Matrix(-1, 0, 0, 1, 0, 0);
        protected readonly static Matrix XReflectionMatrix = new Matrix(1, 0, 0, -1, 0, 0);

        /// <summary>
        /// Pairs each layer with the transform instance this object appended to it, in application
        /// order, so Undo can take back just those entries.
        /// </summary>
        private readonly List<KeyValuePair<IVisibleLayer, TransformData>> cancelHistory = new List<KeyValuePair<IVisibleLayer, TransformData>>();

        /// <summary>
        /// If description is null or empty, a default built from the point count is used, for
        /// example "2 Point Alignment" for two mappings, or "0 Point Alignment" when points is
        /// null.
        /// </summary>
        protected void ApplyAlignmentToLayer(IVisibleLayer layer, IList<PointMapping> points, string description)
        {
            try
            {
                // TransformData.CreateMatrix turns the point mappings into a single matrix;
                // anything it throws is logged below and rethrown unchanged.
                var transform = TransformData.CreateMatrix(points);
                var numPoints = 0;
                if (points != null)
                    numPoints = points.Count;


                ApplyTransformToVisibleLayer(layer, transform, string.IsNullOrEmpty(description) ? string.Format("{0} Point Alignment", numPoints) : description, points);
            }
            catch (Exception e)
            {
                Log.WriteException("Exception in ApplyAlignmentToLayer", "InternalError", "AlignmentControlViewModelBase", e);
                throw;
            }
        }

        /// <summary>
        /// Every transform applied through this class passes through here, so each one is
        /// rotation-corrected, added to the layer's history and remembered for Undo.
        /// </summary>
        private void ApplyTransformToVisibleLayer(IVisibleLayer layer, Matrix transform, string description, IList<PointMapping> points)
        {
            // transform is passed by ref, so the stored TransformData holds the angle-corrected
            // matrix, not the raw one.
            FixForAngle(layer.Angle, ref transform);

            var transformData = new TransformData(transform, description, points);
            layer.TransformHistory.Add(transformData);
            cancelHistory.Add(new KeyValuePair<IVisibleLayer, TransformData>(layer, transformData));
        }

        protected void FlipVertical(IVisibleLayer visibleLayer)
        {
            // Vertical flip uses the matrix that negates Y, and the mapping list is null because
            // no points are involved.
            ApplyTransformToVisibleLayer(visibleLayer, XReflectionMatrix.Clone(), "Vertical Flip", null);
        }

        protected void FlipHorizontal(IVisibleLayer visibleLayer)
        {
            ApplyTransformToVisibleLayer(visibleLayer, YReflectionMatrix.Clone(), "Horizontal Flip", null);
        }
        
        /// <summary>
        /// Computes R as the stage's R reading in degrees minus the layer's angle, or as the
        /// negated layer angle when the stage position has no R. The matrix is then conjugated by
        /// that rotation, so it acts in a frame turned by R. With R = 0 the matrix is unchanged.
        /// </summary>
        internal void FixForAngle(Rendario.Types.Angle angle, ref Matrix transform)
        {
            Rendario.Types.Angle R;
        
            var position = CurrentStagePosition;
            if (position.HasR)
            {
                // The stage reading is converted from the quantities angle type to the
                // Rendario.Types angle, in degrees, so the subtraction below works on the same
                // type.
                var stageR = new Rendario.Types.Angle(CurrentStagePosition.R.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees), Rendario.Types.AngleUnit.Degrees);
                R = stageR - angle;
            }
            else
            {
                R = -angle;
            }

            // correct for R position.
            transform.RotatePrepend(-R.GetValue(Rendario.Types.AngleUnit.Degrees));
            transform.Rotate(R.GetValue(Rendario.Types.AngleUnit.Degrees));
        }
    }

}
