using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.ComponentModel;
using System.Threading;

using Rendario.Common.Quantities;
using Rendario.Applications.SAL;
using Rendario.Applications.Perseus;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Base.Services;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Common.ViewModels;
using SIPrefix = Rendario.Common.Types.SIPrefix;
using TypeExtensions = Rendario.Applications.Perseus.Base.Types.Conversions.TypeExtensions;
using Angle = Rendario.Common.Quantities.Angle;
using Length = Rendario.Common.Quantities.Length;
using Position = Rendario.Applications.SAL.Position;

namespace Rendario.Applications.Perseus.ViewModels
{
	/// <summary>
	/// ViewModel for the Align Tool.
	/// </summary>
	public class AlignViewModel : ViewModelBase
	{
		#region Fields

		private readonly IPerseusApplication perseusApplication;
		private readonly MainWindowViewModel mainWindowViewModel;
		private readonly ViewerControlViewModel mainViewerViewModel;
		private readonly ScanRotationViewModel scanRotationViewModel;
		private AlignmentMode previousAlignmentMode;
		private Angle previousAngle;
		private BackgroundWorker alignWorker;

		private bool alignVisible;
		private bool alignEnabled;

		private bool alignmentPoint1Enabled;
		private bool alignmentPoint2Enabled;

		private ICommand placePoint1aCommand;
		private ICommand placePoint2aCommand;

		private RelayCommand alignCommand;
		private RelayCommand cancelAlignCommand;
		#endregion

		#region Constructor
		/// <summary>
		/// Needs a MainWindowViewModel whose ViewerControlViewModel is already set. The fields are
		/// assigned before UpdateState runs, because UpdateState reads all of them.
		/// </summary>
		public AlignViewModel(IPerseusApplication perseusApplication
			, ScanRotationViewModel scanRotationViewModel
			, MainWindowViewModel mainViewModel
			)
		{
			this.mainWindowViewModel = mainViewModel;
			this.mainViewerViewModel = mainViewModel.ViewerControlViewModel;
			this.perseusApplication = perseusApplication;
			this.scanRotationViewModel = scanRotationViewModel;

			//create the background worker
			alignWorker = new BackgroundWorker();
			alignWorker.DoWork += new DoWorkEventHandler(alignWorker_DoWork);
			alignWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(alignWorker_RunWorkerCompleted);

			// This first call also creates AlignCommand and CancelAlignCommand through their lazy
			// getters, so both exist before anything binds to them.
			UpdateState();

			//disable the placement button for the points by default
			AlignmentPoint1Enabled = false;
			AlignmentPoint2Enabled = false;

			mainViewerViewModel.PropertyChanged += new PropertyChangedEventHandler(mainViewerViewModel_PropertyChanged);
			mainViewModel.PropertyChanged += new PropertyChangedEventHandler(mainViewModel_PropertyChanged);

			this.previousAlignmentMode = AlignmentMode.None;

			// The tool is shown only when the active microscope can rotate its stage and a project
			// is open. Scan rotation alone does not make it visible.
			AlignVisible = perseusApplication.ActiveMicroscopeManager != null && perseusApplication.ActiveMicroscopeManager.IsStageRotationSupported && perseusApplication.ProjectManager.CurrentProject != null;

			//if the microscope supports rotation
			if (perseusApplication.ActiveMicroscopeManager != null)
			{
				// The stage events are subscribed only here, in the constructor. A microscope
				// manager that becomes active later is never hooked up.
				if (perseusApplication.ActiveMicroscopeManager.IsStageRotationSupported)
				{
					perseusApplication.ActiveMicroscopeManager.CurrentStagePositionChanged += new EventHandler<StagePositionChangedEventArgs>(MicroscopeManager_CurrentStagePositionChanged);
					perseusApplication.ActiveMicroscopeManager.CanRotateStageChanged += new EventHandler<EventArgs<bool>>(ActiveMicroscopeManager_CanRotateStageChanged);
				}
				//if scan rotation is supported
				if (scanRotationViewModel.ScanRotationSupported)
				{
					scanRotationViewModel.PropertyChanged += new PropertyChangedEventHandler(scanRotationViewModel_PropertyChanged);
				}
			}

			// This runs again after subscribing, so the enabled state reflects the scan rotation
			// and stage flags read at construction.
			UpdateState();
		}

		/// <summary>
		/// Only the ScanRotationEnabled flag changes which rotation options are available, so other
		/// property changes are ignored.
		/// </summary>
		private void scanRotationViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			//if the scan rotation enabled flag is changed
			if (e.PropertyName == "ScanRotationEnabled")
			{
				UpdateState();
			}
		}

		private void ActiveMicroscopeManager_CanRotateStageChanged(object sender, EventArgs<bool> e)
		{
			UpdateState();
		}

		private void mainViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "HolderAlignmentInProgress")
			{
				UpdateState();
			}
		}

		private void mainViewerViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "AlignmentMode")
			{
				UpdateState();
			}
		}

		/// <summary>
		/// While the tool is enabled, stage rotation from any source, including this tool's own
		/// MoveTo, keeps the marked points fixed on the scene.
		/// </summary>
		private void MicroscopeManager_CurrentStagePositionChanged(object sender, StagePositionChangedEventArgs e)
		{
			if (AlignEnabled)
			{
				//rotate the points to remain invariant with respect to the scene
				RotatePoints(e.NewPosition.R.GetValueOrDefault().ToQuantity());
			}
		}
		#endregion

		#region Private Methods
		//updates the state of the ui
		private void UpdateState()
		{
			AlignVisible = perseusApplication.ActiveMicroscopeManager != null && perseusApplication.ActiveMicroscopeManager.IsStageRotationSupported && perseusApplication.ProjectManager.CurrentProject != null;

			//if the microscope supports rotation
			if (perseusApplication.ActiveMicroscopeManager != null)
			{
				// Aligning needs at least one usable rotation, stage or scan. The viewer must also
				// be idle, already aligning, or in holder mode, so that no other placement tool is
				// active.
				AlignEnabled =
					(perseusApplication.ActiveMicroscopeManager.CanRotateStage || scanRotationViewModel.ScanRotationEnabled)
					&& (mainViewerViewModel.AlignmentMode == AlignmentMode.Align
					|| mainViewerViewModel.AlignmentMode == AlignmentMode.None
					|| mainViewerViewModel.AlignmentMode == AlignmentMode.Holder);
			}
			else
			{
				AlignEnabled = false;
			}

			// Unlike AlignEnabled, running the alignment is also blocked while a holder alignment
			// is in progress.
			bool currentState = !mainWindowViewModel.HolderAlignmentInProgress
				&& (mainViewerViewModel.AlignmentMode == AlignmentMode.Align || mainViewerViewModel.AlignmentMode == AlignmentMode.None || mainViewerViewModel.AlignmentMode == AlignmentMode.Holder);

			// Align can run only after both points are placed, and only while the stage can rotate,
			// since it turns the stage. Cancel becomes available as soon as either point is placed.
			AlignCommand.SetCanExecute(currentState && AlignmentPoint1Enabled && AlignmentPoint2Enabled
				&& perseusApplication.ActiveMicroscopeManager != null && perseusApplication.ActiveMicroscopeManager.CanRotateStage);
			CancelAlignCommand.SetCanExecute(AlignmentPoint1Enabled || AlignmentPoint2Enabled);

		}

		/// <summary>
		/// The parameter must be a string that ParseCommandParameter accepts. The cast throws on
		/// any other type.
		/// </summary>
		protected void PlacePoint1a(object cmdParam)
		{
			var p = ParseCommandParameter((string)cmdParam);
			var point = new Point(p.X, p.Y);
			mainViewerViewModel.AlignmentPoint1 = point;
			AlignmentPoint1Enabled = true;
			mainViewerViewModel.AlignmentPoint1Enabled = true;
			//if the align tool mode is not already set
			this.previousAlignmentMode = mainViewerViewModel.AlignmentMode != AlignmentMode.Align
				? mainViewerViewModel.AlignmentMode
				: previousAlignmentMode;
			mainViewerViewModel.AlignmentMode = AlignmentMode.Align;
			//if there's a microscope manager
			if (perseusApplication.ActiveMicroscopeManager != null)
			{
				// This records the baseline angle for RotatePoints. A stage position without a
				// rotation value counts as a zero angle.
				previousAngle = perseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault().ToQuantity();
			}
			else
			{
				previousAngle = new Angle();
			}

			UpdateState();

			//if both points have been placed
			if (BothPointsPlaced())
			{
				//prompt the user to align
				PromptToAlign();
			}
		}

		/// <summary>
		/// This mirrors PlacePoint1a for the second point. The previous mode and baseline angle
		/// follow the same rules.
		/// </summary>
		protected void PlacePoint2a(object cmdParam)
		{
			var p = ParseCommandParameter((string)cmdParam);
			var point = new Point(p.X, p.Y);
			mainViewerViewModel.AlignmentPoint2 = point;
			AlignmentPoint2Enabled = true;
			mainViewerViewModel.AlignmentPoint2Enabled = true;
			//if the align tool mode is not already set
			this.previousAlignmentMode = mainViewerViewModel.AlignmentMode != AlignmentMode.Align
				? mainViewerViewModel.AlignmentMode
				: previousAlignmentMode;
			mainViewerViewModel.AlignmentMode = AlignmentMode.Align;
			//if there's a microscope manager
			if (perseusApplication.ActiveMicroscopeManager != null)
			{
				previousAngle = perseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault().ToQuantity();
			}
			else
			{
				previousAngle = new Angle();
			}

			UpdateState();

			//if both points have been placed
			if (BothPointsPlaced())
			{
				//prompt the user to align
				PromptToAlign();
			}
		}

		/// <summary>
		/// Yes means stage rotation and No means scan rotation. Cancel, or closing the dialog,
		/// starts nothing and leaves both points placed.
		/// </summary>
		private void PromptToAlign()
		{
			ShowMessageResult result;
			// When both kinds of rotation exist, the user chooses between them. A button is
			// disabled while its rotation is unavailable.
			if (perseusApplication.ActiveMicroscopeManager.IsStageRotationSupported && scanRotationViewModel.ScanRotationSupported)
			{
				//determine if the state can currently be rotated
				bool stageRotationSupported = perseusApplication.ActiveMicroscopeManager.CanRotateStage;
				string stageRotationTooltip = stageRotationSupported ? "Rotate using the stage rotation" : "Stage rotation is not available at the moment";

				//determine if the scan rotation supported and if so update the state (waiting for scan ready)
				bool scanRotationSupported = scanRotationViewModel.ScanRotationEnabled;
				string scanRotationSupportedToolTip = scanRotationSupported ? "Rotate using the scan rotation" : "Scan rotation is not available at the moment";

				//prompt the user to use the stage or scan rotation
				result = this.ShowMessage(
					"Which rotation do you want to use?"
					, "Rotational Alignment"
					, ShowMessageButtons.Custom
					, ShowMessageImage.Question
					, null
					, new[] {
						new MessageBoxViewButton("Stage rotation", ShowMessageResult.Yes) {IsCancel = false, IsDefault = true, IsEnabled = stageRotationSupported, ToolTip = stageRotationTooltip },
						new MessageBoxViewButton("Scan rotation", ShowMessageResult.No) {IsCancel = false, IsDefault = false, IsEnabled = scanRotationViewModel.ScanRotationEnabled, ToolTip = scanRotationSupportedToolTip },
						new MessageBoxViewButton("Cancel", ShowMessageResult.Cancel) {IsCancel = true, IsDefault = false, ToolTip = "Cancel the rotation" },
					}
				);
			}
			else
			{
				// With only one kind of rotation, Ok returns Yes (stage, enabled only while the stage
				// can rotate) or No (scan rotation), whichever the microscope has.
				string promptMessage = perseusApplication.ActiveMicroscopeManager.IsStageRotationSupported
					? "Would you like to rotate the stage and align the points?"
					: "Would you like to set the scan rotation and align the points?";

				string tooltip = perseusApplication.ActiveMicroscopeManager.IsStageRotationSupported
					? "Rotate using the stage rotation"
					: "Rotate using the scan rotation";

				//prompt the user to use the stage or scan rotation
				result = this.ShowMessage(
					promptMessage
					, "Rotational Alignment"
					, ShowMessageButtons.Custom
					, ShowMessageImage.Question
					, null
					, new[] {
						new MessageBoxViewButton("Ok", perseusApplication.ActiveMicroscopeManager.IsStageRotationSupported ? ShowMessageResult.Yes : ShowMessageResult.No) {IsCancel = false, IsDefault = true, IsEnabled = !perseusApplication.ActiveMicroscopeManager.IsStageRotationSupported || perseusApplication.ActiveMicroscopeManager.CanRotateStage, ToolTip = tooltip },
						new MessageBoxViewButton("Cancel", ShowMessageResult.Cancel) {IsCancel = true, IsDefault = false, ToolTip = "Cancel the rotation" },
					}
				);
			}
			switch (result)
			{
				//align using the stage rotation
				case ShowMessageResult.Yes:
					Align();
					break;
				//align using the scan rotation
				case ShowMessageResult.No:
					AlignUsingScanRotation();
					break;
			}
		}

		private bool BothPointsPlaced()
		{
			return (AlignmentPoint1Enabled && AlignmentPoint2Enabled);
		}

		/// <summary>
		/// The baseline is sampled again just before the move, so RotatePoints measures only the
		/// rotation this alignment adds.
		/// </summary>
		private void Align()
		{
			this.mainWindowViewModel.AlignmentInProgress = true;

			if (perseusApplication.ActiveMicroscopeManager != null)
			{
				previousAngle = perseusApplication.ActiveMicroscopeManager.CurrentStagePosition.R.GetValueOrDefault().ToQuantity();
			}
			else
			{
				previousAngle = new Angle();
			}

			//kick off the background worker to perform the alignment
			alignWorker.RunWorkerAsync(false);
		}

		private void AlignUsingScanRotation()
		{
			this.mainWindowViewModel.AlignmentInProgress = true;
			alignWorker.RunWorkerAsync(true);
		}

		/// <summary>
		/// This runs on the worker thread. The argument is true for scan rotation and false for
		/// stage rotation.
		/// </summary>
		void alignWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			var useScanRotate = (bool)e.Argument;

			//get the angle of the two alignment points (in meters)
			var dy = this.mainViewerViewModel.AlignmentPoint2.Y - this.mainViewerViewModel.AlignmentPoint1.Y;
			var dx = this.mainViewerViewModel.AlignmentPoint2.X - this.mainViewerViewModel.AlignmentPoint1.X;
			// Atan2 gives the angle of the line from point 1 to point 2, from -π to π. For
			// example, points (0,0) and (1,1) give π/4, which is 45°.
			var rotation = Math.Atan2(dy, dx);

			// This is read before either branch, so the scan path keeps the unchanged stage
			// position as its result.
			var originalPosition = this.perseusApplication.ActiveMicroscopeManager.CurrentStagePosition.ToSalPosition();
			Position updatedPosition = default(Position);

			//if scan rotate was selected perform the rotation and update the state variables so they make sense
			if (useScanRotate && this.perseusApplication.ActiveMicroscopeManager != null)
			{
				// Scan rotation leaves the stage where it is. The field of view below therefore
				// uses the unchanged stage R.
				updatedPosition = originalPosition;
				var scanRotation = new Rendario.Types.Angle(rotation, Rendario.Types.AngleUnit.Radians);
				this.scanRotationViewModel.ScanRotationAngle = scanRotation;
				this.mainViewerViewModel.ViewerRotation = this.scanRotationViewModel.ScanRotationAngle;
			}
			else if (this.perseusApplication.ActiveMicroscopeManager != null
				&& this.perseusApplication.ActiveMicroscopeManager.CanRotateStage)
			{
				var transform = new Matrix();
				var point = new[]
				{
					new Point(originalPosition.X.GetValue(SIPrefix.none), originalPosition.Y.GetValue(SIPrefix.none))
				};

				// Matrix.Rotate takes degrees, so the radians are converted. For 0.5 rad that is
				// about 28.65°. The stage XY is turned by the negative angle while R is increased
				// by the positive one.
				transform.Rotate(-(180.0 * rotation / Math.PI));
				transform.Transform(point);

				var x = new Length(point[0].X, SIPrefix.none);
				var y = new Length(point[0].Y, SIPrefix.none);

				var newR = originalPosition.R + new Angle(rotation, AngleUnit.Radians);
				originalPosition.R = newR;
				// Only X, Y and R are set. The third and fifth arguments are passed as null.
				updatedPosition = new Position(x, y, null, newR, null);

				this.perseusApplication.ActiveMicroscopeManager.MoveTo(this, updatedPosition.ToBase());
				// This moves the on-screen points by the difference between the saved baseline and
				// the new R, and then updates the baseline.
				RotatePoints(updatedPosition.R);
			}

			//resize the fov
			var fov = FovRectangle.FromPointMeters(new Point[]
			{
				new Point(mainViewerViewModel.AlignmentPoint1.X, mainViewerViewModel.AlignmentPoint1.Y),
				new Point(mainViewerViewModel.AlignmentPoint2.X, mainViewerViewModel.AlignmentPoint2.Y)
			});
			// The field of view is widened and heightened by 20% of its own size, so the two
			// points do not sit on its edge.
			fov.Inflate(fov.Width * 0.20, fov.Height * 0.20);
			// On the scan path, updatedPosition.R is the original stage angle. On the stage path,
			// it is the new one.
			fov.Angle = updatedPosition.R.ToBase();
			mainViewerViewModel.CurrentFieldOfView = fov;

			//do not align anything to fast
			Thread.Sleep(200);
		}

		/// <summary>
		/// BackgroundWorker raises this on the thread that called RunWorkerAsync, here the UI
		/// thread. It runs whichever path was taken, tells the user when the work failed, and
		/// Close then restores the previous viewer mode.
		/// </summary>
		void alignWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			mainWindowViewModel.AlignmentInProgress = false;

			if (e.Error != null)
			{
				this.ShowMessage(e.Error.Message, "Rotational Alignment", ShowMessageButtons.Ok, ShowMessageImage.Error);
			}

			//close the alignment tool
			Close();
		}

		/// <summary>
		/// Rotates the points in the ui to remain invariant in the scene
		/// </summary>
		/// <param name="stageAngle">The current stage angle</param>
		private void RotatePoints(Angle stageAngle)
		{
			// The rotation is about the origin of the point coordinates. For example, a baseline
			// of 10° and a stage at 30° rotate the points by -20°.
			if (AlignmentPoint1Enabled || AlignmentPoint2Enabled)
			{
				var transform = new Matrix();

				transform.Rotate(previousAngle.GetValue(AngleUnit.Degrees) - stageAngle.GetValue(AngleUnit.Degrees));

				if (AlignmentPoint1Enabled)
				{
					var bufp = new[] { mainViewerViewModel.AlignmentPoint1 };
					transform.Transform(bufp);
					mainViewerViewModel.AlignmentPoint1 = bufp[0];
				}
				if (AlignmentPoint2Enabled)
				{
					var bufp = new[] { mainViewerViewModel.AlignmentPoint2 };
					transform.Transform(bufp);
					mainViewerViewModel.AlignmentPoint2 = bufp[0];
				}
			}
			// The baseline always advances, even with no points placed, so a later placement does
			// not apply an old stage move.
			previousAngle = stageAngle;
		}

		/// <summary>
		/// Handles Aborting an operation from the ui
		/// </summary>
		private void Cancel()
		{
			Close();
		}

		/// <summary>
		/// Closes the align tool and restores the state to where it was before entering the tool
		/// </summary>
		private void Close()
		{
			// Reset must run before UpdateState so the commands are re-evaluated with both points
			// cleared.
			Reset();
			UpdateState();
		}

		/// <summary>
		/// Resets the tool upon exit
		/// </summary>
		private void Reset()
		{
			//disable alignment points
			AlignmentPoint1Enabled = false;
			AlignmentPoint2Enabled = false;

			//disable alignment point zones
			mainViewerViewModel.AlignmentPoint1Enabled = false;
			mainViewerViewModel.AlignmentPoint2Enabled = false;

			// This restores the mode saved when the first point was placed. Without a placement,
			// that mode is the initial None.
			mainViewerViewModel.AlignmentMode = previousAlignmentMode;
		}
		#endregion

		#region Public Properties
		public bool AlignVisible
		{
			get
			{
				return alignVisible;
			}
			set
			{
				if (alignVisible != value)
				{
					alignVisible = value;
					OnPropertyChanged("AlignVisible");
				}
			}
		}

		public bool AlignEnabled
		{
			get
			{
				return alignEnabled;
			}
			set
			{
				if (alignEnabled != value)
				{
					alignEnabled = value;
					OnPropertyChanged("AlignEnabled");
				}
			}
		}

		public bool AlignmentPoint1Enabled
		{
			get
			{
				return alignmentPoint1Enabled;
			}
			set
			{
				if (alignmentPoint1Enabled != value)
				{
					alignmentPoint1Enabled = value;
					OnPropertyChanged("AlignmentPoint1Enabled");
				}
			}
		}

		public bool AlignmentPoint2Enabled
		{
			get
			{
				return alignmentPoint2Enabled;
			}
			set
			{
				if (alignmentPoint2Enabled != value)
				{
					alignmentPoint2Enabled = value;
					OnPropertyChanged("AlignmentPoint2Enabled");
				}
			}
		}

		public ICommand PlacePoint1aCommand
		{
			get
			{
				// The command is created once and cached. PlacePoint2aCommand follows the same
				// pattern.
				return placePoint1aCommand ?? (placePoint1aCommand = new RelayCommand(param => PlacePoint1a(param)));
			}
		}

		public ICommand PlacePoint2aCommand
		{
			get
			{
				return placePoint2aCommand ?? (placePoint2aCommand = new RelayCommand(param => PlacePoint2a(param)));
			}
		}

		public RelayCommand AlignCommand
		{
			get
			{
				return this.alignCommand ?? (this.alignCommand = new RelayCommand(param => Align()));
			}
		}

		public RelayCommand CancelAlignCommand
		{
			get
			{
				return this.cancelAlignCommand ?? (this.cancelAlignCommand = new RelayCommand(param => Cancel()));
			}
		}
		#endregion
	}
}
