/*
 * Lets the user nudge one or more visible layers into alignment with small scale, rotate and move
 * steps. BeginFineAlignment collects the layers and resets one shared matrix. Each step command
 * folds a small transform into that matrix, and UpdateLayers then rewrites a single fine-alignment
 * entry in every layer's transform history from it. Scale and rotation pivot on a stage-derived
 * center when exactly one layer is aligned. Done keeps the entries and Cancel removes them; both
 * clear the session state and then raise their event, so BeginFineAlignment must run again before
 * any further step.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Interfaces;
using SAL = Rendario.Applications.SAL;

namespace Rendario.Applications.Perseus.ViewModels
{
	public class FineAlignmentViewModel : ViewerControlViewModel
	{
		/// <summary>
		/// Accumulated result of every step since BeginFineAlignment. Layers never receive the
		/// steps one by one, only a per-layer transform built from this whole matrix.
		/// </summary>
		Matrix fineAlignmentMatrix;
        IList<ILayer> providedLayers;
        IList<IVisibleLayer> alignmentLayers;
        /// <summary>
        /// The fine-alignment entry last added to each layer's history, kept so that the next step
        /// can replace it and Cancel can remove it.
        /// </summary>
        Dictionary<IVisibleLayer, TransformData> transformDatas;
        /// <summary>
        /// Pivot for scale and rotate steps in compucentric mode. It is recomputed after every
        /// update because it is mapped through the layer's current history.
        /// </summary>
        Point compucentricCenter;
        bool isCompucentric, isCompucentricVisible;
        bool isContained;

		/// <summary>
		/// These four are defaults only; the constructor overwrites all of them from application
		/// settings.
		/// </summary>
		readonly float sensitivityBase = 0.0001f;
        readonly float rotateBase = 10000;
        readonly float translateBase = 1;
        readonly float scaleBase = 100;

        /// <summary>
        /// User-facing multiplier on sensitivityBase; SensitivityFactor combines the two into one
        /// step size.
        /// </summary>
        float sensitivity = 0.5f;

		public FineAlignmentViewModel(IPerseusApplication perseusApplication, MainWindowViewModel mainViewModel)
			: base(perseusApplication, mainViewModel)
		{
            // Each base is parsed with the invariant culture, so the settings must use a dot as
            // decimal separator. A missing key or non-numeric text makes float.Parse throw, and
            // the view model is not created.
            sensitivityBase = float.Parse(ConfigurationManager.AppSettings["FineAlignment.SensitivityFactor"], System.Globalization.CultureInfo.InvariantCulture);
            rotateBase = float.Parse(ConfigurationManager.AppSettings["FineAlignment.RotateBase"], System.Globalization.CultureInfo.InvariantCulture);
            translateBase = float.Parse(ConfigurationManager.AppSettings["FineAlignment.TranslateBase"], System.Globalization.CultureInfo.InvariantCulture);
            scaleBase = float.Parse(ConfigurationManager.AppSettings["FineAlignment.ScaleBase"], System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Only layers that implement IVisibleLayer are adjusted. Compucentric mode is offered and
		/// switched on only when exactly one such layer is present. The center is computed before
		/// the matrix is reset, so it comes from the layer's existing history.
		/// </summary>
		public void BeginFineAlignment(IList<ILayer> layers, bool isInSequence)
		{
            providedLayers = layers;
            alignmentLayers = new List<IVisibleLayer>();
            foreach (ILayer layer in layers)
            {
                if (layer is IVisibleLayer)
                {
                    alignmentLayers.Add(layer as IVisibleLayer);
                }
            }
            IsCompucentricVisible = alignmentLayers.Count == 1;
            IsCompucentric = alignmentLayers.Count == 1;
            UpdateCompucentricCenter();
            IsContained = isInSequence;
            // A fresh identity matrix and an empty entry map mean that entries from earlier
            // sessions stay in the histories untouched. Only entries added from here on are
            // replaced or cancelled.
            fineAlignmentMatrix = new Matrix();
            transformDatas = new Dictionary<IVisibleLayer, TransformData>();
		}

        /// <summary>
        /// Takes the single layer's stage position in base units and maps it through the layer's
        /// combined transform history. It then rotates the result about the origin by the layer
        /// angle less the current stage rotation, or by the layer angle alone when there is no
        /// active microscope manager. With more than one layer the previous center is left as it
        /// was.
        /// </summary>
        void UpdateCompucentricCenter()
        {
            if (IsCompucentricVisible)
            {
                compucentricCenter = new Point(alignmentLayers[0].StagePosition.X.GetValue(Rendario.Common.Types.SIPrefix.None), alignmentLayers[0].StagePosition.Y.GetValue(Rendario.Common.Types.SIPrefix.None));
                Point[] points = new Point[] { compucentricCenter };
                alignmentLayers[0].TransformHistory.Aggregate().Transform(points);
                Matrix transform = new Matrix();
                if (PerseusApplication.ActiveMicroscopeManager != null)
                {
                    transform.Rotate(alignmentLayers[0].Angle.GetValue(Rendario.Types.AngleUnit.Degrees) - PerseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault().Degrees);
                }
                else
                {
                    transform.Rotate(alignmentLayers[0].Angle.GetValue(Rendario.Types.AngleUnit.Degrees));
                }
                transform.Transform(points);
                compucentricCenter = new Point(points[0].X, points[0].Y);
            }
        }

        void Cleanup()
        {
            providedLayers = null;
            alignmentLayers = null;
            transformDatas = null;
        }

        /// <summary>
        /// Rebuilds each layer's fine-alignment entry from the whole accumulated matrix, first
        /// removing the entry added by the previous step. A layer's history therefore gains one
        /// entry per session rather than one per step.
        /// </summary>
        void UpdateLayers()
        {
            foreach (IVisibleLayer layer in alignmentLayers)
            {
                if (transformDatas.ContainsKey(layer))
                {
                    layer.TransformHistory.Remove(transformDatas[layer]);
                }
                // Each layer gets its own transform adjusted for its angle, so layers with
                // different angles receive differently oriented results from the same shared
                // matrix.
                Matrix transform = fineAlignmentMatrix.Clone();
                FixForAngle(layer.Angle, ref transform);
                TransformData td = new TransformData(transform, "Fine Alignment");
                transformDatas[layer] = td;
                layer.TransformHistory.Add(td);
            }
            // The center depends on the history that was just changed, so it has to be refreshed
            // after the entries are replaced.
            UpdateCompucentricCenter();
        }

        /// <summary>
        /// Wraps the transform between a rotation by -rBack and a rotation by rBack, where rBack is
        /// the stage rotation minus the layer angle. A uniform scale or a rotation about the origin
        /// passes through unchanged, while a translation comes out rotated by rBack. For example,
        /// stage R 30° and layer angle 10° give rBack 20°, so a step of (1, 0) becomes roughly
        /// (0.94, 0.34).
        /// </summary>
        void FixForAngle(Rendario.Common.Quantities.Angle angle, ref Matrix transform)
        {
            SAL.Position pos = base.CurrentStagePosition;
            Rendario.Common.Quantities.Angle rBack;
            if (pos.HasR)
            {
                rBack = new Rendario.Common.Quantities.Angle(base.CurrentStagePosition.R.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees), Rendario.Common.Quantities.AngleUnit.Degrees) - angle;
            }
            else
            {
                rBack = -angle;
            }
            transform.RotatePrepend(-rBack.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees));
            transform.Rotate(rBack.GetValue(Rendario.Common.Quantities.AngleUnit.Degrees));
        }

        /// <summary>
        /// In compucentric mode this moves the center to the origin, applies the step and moves the
        /// center back, so the step pivots on compucentricCenter; otherwise it pivots on the
        /// origin. For example, scaling by 1.005 about (100, 50) leaves that point in place and
        /// moves (200, 50) to (200.5, 50).
        /// </summary>
        void AppendTransform(Matrix transform)
        {
            if (IsCompucentric)
            {
                fineAlignmentMatrix.Translate(-compucentricCenter.X, -compucentricCenter.Y);
            }
            fineAlignmentMatrix.Append(transform);
            if (IsCompucentric)
            {
                fineAlignmentMatrix.Translate(compucentricCenter.X, compucentricCenter.Y);
            }
            UpdateLayers();
        }

	#region properties
		/// <summary>
		/// One step before each command's own base is applied. With a factor of 0.0001 and
		/// sensitivity 0.5 it is 0.00005.
		/// </summary>
		float SensitivityFactor
		{
			get { return Sensitivity * sensitivityBase; }
		}

        public float Sensitivity
        {
            get { return sensitivity; }
            set
            {
                if (sensitivity != value)
                {
                    sensitivity = value;
                    OnPropertyChanged("Sensitivity");
                }
            }
        }

        /// <summary>
        /// AppendTransform reads this on every scale or rotate step, so switching it mid-session
        /// changes the pivot of later steps only.
        /// </summary>
        public bool IsCompucentric
        {
            get { return isCompucentric; }
            set
            {
                if (isCompucentric != value)
                {
                    isCompucentric = value;
                    OnPropertyChanged("IsCompucentric");
                }
            }
        }

        /// <summary>
        /// True only when exactly one layer is aligned. UpdateCompucentricCenter computes a center
        /// only while it is true, because it indexes the first layer.
        /// </summary>
        public bool IsCompucentricVisible
        {
            get { return isCompucentricVisible; }
            set
            {
                if (isCompucentricVisible != value)
                {
                    isCompucentricVisible = value;
                    OnPropertyChanged("IsCompucentricVisible");
                }
            }
        }

        public bool IsContained
        {
            get { return isContained; }
            set
            {
                if (isContained != value)
                {
                    isContained = value;
                    OnPropertyChanged("IsContained");
                }
            }
        }
	#endregion properties

	#region events
		public event EventHandler Cancelled;
		public event EventHandler Finished;

        void OnCancelled()
        {
            if (Cancelled != null)
            {
                Cancelled(this, EventArgs.Empty);
            }
        }

        void OnFinished()
        {
            if (Finished != null)
            {
                Finished(this, EventArgs.Empty);
            }
        }
	#endregion events

	#region Commands
        /// <summary>
        /// Gets the done command.
        /// </summary>
        /// <value>The done command.
        /// </value>
        public ICommand DoneCommand
        {
            get
            {
                if (doneCommand == null)
                {
                    doneCommand = new RelayCommand((param) => this.Done());
                }
                return doneCommand;
            }
        }
        ICommand doneCommand;

        /// <summary>
        /// Leaves the current fine-alignment entries in the layer histories, unlike Cancel.
        /// </summary>
        void Done()
        {
            Cleanup();
            // The event is raised after Cleanup, so handlers find the session fields already
            // cleared.
            OnFinished();
        }

        /// <summary>
        /// Gets the cancel command.
        /// </summary>
        /// <value>The cancel command.
        /// </value>
        public ICommand CancelCommand
        {
            get
            {
                if (cancelCommand == null)
                {
                    cancelCommand = new RelayCommand((param) => this.Cancel());
                }
                return cancelCommand;
            }
        }
        ICommand cancelCommand;

        /// <summary>
        /// Removes only the entries this session added that are still present in each history.
        /// BeginFineAlignment must have run first, because the entry map is read here and Cleanup
        /// sets it to null.
        /// </summary>
        void Cancel()
        {
            foreach (KeyValuePair<IVisibleLayer, TransformData> pair in transformDatas)
            {
                if (pair.Key.TransformHistory.Contains(pair.Value))
                {
                    pair.Key.TransformHistory.Remove(pair.Value);
                }
            }
            Cleanup();
            OnCancelled();
        }

        /// <summary>
        /// Gets the scale down command.
        /// </summary>
        /// <value>The scale down command.
        /// </value>
        public ICommand ScaleDownCommand
        {
            get
            {
                if (scaleDownCommand == null)
                {
                    scaleDownCommand = new RelayCommand((param) => this.ScaleDown());
                }
                return scaleDownCommand;
            }
        }
        ICommand scaleDownCommand;

        /// <summary>
        /// With a scale base of 100 and SensitivityFactor 0.00005 the factor is 1 - 0.005 = 0.995.
        /// It stays positive only while scaleBase times SensitivityFactor is below 1.
        /// </summary>
        void ScaleDown()
        {
            Matrix transform = new Matrix();
            double val = 1 - scaleBase * SensitivityFactor;
            transform.Scale(val, val);
            AppendTransform(transform);
        }

        /// <summary>
        /// Gets the scale up command.
        /// </summary>
        /// <value>The scale up command.
        /// </value>
        public ICommand ScaleUpCommand
        {
            get
            {
                if (scaleUpCommand == null)
                {
                    scaleUpCommand = new RelayCommand((param) => this.ScaleUp());
                }
                return scaleUpCommand;
            }
        }
        ICommand scaleUpCommand;

        /// <summary>
        /// Mirror of ScaleDown: the same settings give 1.005. One ScaleUp therefore does not
        /// exactly undo one ScaleDown, since 0.995 × 1.005 = 0.999975.
        /// </summary>
        void ScaleUp()
        {
            Matrix transform = new Matrix();
            double val = 1 + scaleBase * SensitivityFactor;
            transform.Scale(val, val);
            AppendTransform(transform);
        }

        /// <summary>
        /// Gets the rotate counter clockwise command.
        /// </summary>
        /// <value>The rotate counter clockwise command.
        /// </value>
        public ICommand RotateCounterClockwiseCommand
        {
            get
            {
                if (rotateCounterClockwiseCommand == null)
                {
                    rotateCounterClockwiseCommand = new RelayCommand((param) => this.RotateCounterClockwise());
                }
                return rotateCounterClockwiseCommand;
            }
        }
        ICommand rotateCounterClockwiseCommand;

        /// <summary>
        /// Positive angles are in degrees. A rotateBase of 10000 with SensitivityFactor 0.00005
        /// turns by 0.5° about the pivot chosen in AppendTransform.
        /// </summary>
        void RotateCounterClockwise()
        {
            Matrix transform = new Matrix();
            transform.Rotate(rotateBase * SensitivityFactor);
            AppendTransform(transform);
        }

        /// <summary>
        /// Gets the rotate clockwise command.
        /// </summary>
        /// <value>The rotate clockwise command.
        /// </value>
        public ICommand RotateClockwiseCommand
        {
            get
            {
                if (rotateClockwiseCommand == null)
                {
                    rotateClockwiseCommand = new RelayCommand((param) => this.RotateClockwise());
                }
                return rotateClockwiseCommand;
            }
        }
        ICommand rotateClockwiseCommand;

        void RotateClockwise()
        {
            Matrix transform = new Matrix();
            transform.Rotate(-rotateBase * SensitivityFactor);
            AppendTransform(transform);
        }

        /// <summary>
        /// Gets the move down command.
        /// </summary>
        /// <value>The move down command.
        /// </value>
        public ICommand MoveDownCommand
        {
            get
            {
                if (moveDownCommand == null)
                {
                    moveDownCommand = new RelayCommand((param) => this.MoveDown());
                }
                return moveDownCommand;
            }
        }
        ICommand moveDownCommand;

        /// <summary>
        /// Moves bypass AppendTransform because a translation needs no pivot. The offset is rotated
        /// by the viewer rotation, so the move direction turns with the view. At a viewer rotation
        /// of 90°, the vector (0, -d) becomes (d, 0).
        /// </summary>
        void MoveDown()
        {
            Matrix rotationTransform = new Matrix();
            rotationTransform.Rotate(this.Root.ViewerControlViewModel.ViewerRotation.GetValue(Rendario.Types.AngleUnit.Degrees));
            Point[] temp = new Point[] { new Point(0, -translateBase * SensitivityFactor) };
            rotationTransform.Transform(temp);
            // The translation is appended to the shared matrix, so it shifts the result of all
            // earlier steps; FixForAngle then rotates it again per layer.
            this.fineAlignmentMatrix.Translate(temp[0].X, temp[0].Y);
            this.UpdateLayers();
        }

        /// <summary>
        /// Gets the move right command.
        /// </summary>
        /// <value>The move right command.
        /// </value>
        public ICommand MoveRightCommand
        {
            get
            {
                if (moveRightCommand == null)
                {
                    moveRightCommand = new RelayCommand((param) => this.MoveRight());
                }
                return moveRightCommand;
            }
        }
        ICommand moveRightCommand;

        /// <summary>
        /// Same as MoveDown but along positive X. With translateBase 1 and SensitivityFactor
        /// 0.00005, each press shifts by 0.00005 before the viewer and layer rotations.
        /// </summary>
        void MoveRight()
        {
            Matrix rotationTransform = new Matrix();
            rotationTransform.Rotate(this.Root.ViewerControlViewModel.ViewerRotation.GetValue(Rendario.Types.AngleUnit.Degrees));
            Point[] temp = new Point[] { new Point(translateBase * SensitivityFactor, 0) };
            rotationTransform.Transform(temp);
            this.fineAlignmentMatrix.Translate(temp[0].X, temp[0].Y);
            this.UpdateLayers();
        }

        /// <summary>
        /// Gets the move left command.
        /// </summary>
        /// <value>The move left command.
        /// </value>
        public ICommand MoveLeftCommand
        {
            get
            {
                if (moveLeftCommand == null)
                {
                    moveLeftCommand = new RelayCommand((param) => this.MoveLeft());
                }
                return moveLeftCommand;
            }
        }
        ICommand moveLeftCommand;

        void MoveLeft()
        {
            Matrix rotationTransform = new Matrix();
            rotationTransform.Rotate(this.Root.ViewerControlViewModel.ViewerRotation.GetValue(Rendario.Types.AngleUnit.Degrees));
            Point[] temp = new Point[] { new Point(-translateBase * SensitivityFactor, 0) };
            rotationTransform.Transform(temp);
            this.fineAlignmentMatrix.Translate(temp[0].X, temp[0].Y);
            this.UpdateLayers();
        }

        /// <summary>
        /// Gets the move up command.
        /// </summary>
        /// <value>The move up command.
        /// </value>
        public ICommand MoveUpCommand
        {
            get
            {
                if (moveUpCommand == null)
                {
                    moveUpCommand = new RelayCommand((param) => this.MoveUp());
                }
                return moveUpCommand;
            }
        }
        ICommand moveUpCommand;

        /// <summary>
        /// Uses positive Y, the opposite direction of MoveDown.
        /// </summary>
        void MoveUp()
        {
            Matrix rotationTransform = new Matrix();
            rotationTransform.Rotate((float)this.Root.ViewerControlViewModel.ViewerRotation.GetValue(Rendario.Types.AngleUnit.Degrees));
            Point[] temp = new Point[] { new Point(0, translateBase * SensitivityFactor) };
            rotationTransform.Transform(temp);
            this.fineAlignmentMatrix.Translate(temp[0].X, temp[0].Y);
            this.UpdateLayers();
        }
        #endregion
    }
}
