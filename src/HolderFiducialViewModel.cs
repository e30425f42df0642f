/*
 * Presents one fiducial of a holder alignment to the view: its target, initial, reference and
 * guide images, its offsets, its rotation and zoom factors, and commands to go to, reset, undo or
 * reacquire it. Changes on the FiducialInfo, the HolderAlignmentViewModel, the
 * ViewerControlViewModel and the microscope's stage position are turned into PropertyChanged
 * notifications for the derived properties here. Each fiducial change is also forwarded back to
 * the HolderAlignmentViewModel through UpdateFiducial. Target offset edits keep a one-step backup
 * that BackCommand restores.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rendario.Applications.Common.Utils;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class HolderFiducialViewModel : ViewModelBase
    {
        private FiducialInfo fiducialInfo;
        private ImageSource referenceImageSource;
        private ImageSource guideImageSource;
        private bool centerOnFidcuial;
        /// <summary>
        /// The initializer is replaced in the constructor by CalculateZoomFactor, which gives 1
        /// when there is no target image.
        /// </summary>
        private double centerZoomFactor = 20;
        /// <summary>
        /// Filled by CalculateInitialZoomFactor in the constructor and again whenever the initial
        /// image changes.
        /// </summary>
        private double initialZoomFactor;
        private RelayCommand gotoFiducialCommand;
        private RelayCommand resetViewCommand;
        private RelayCommand backCommand;
        private RelayCommand reacquireCommand;

        /// <summary>
        /// Offset in place before the first edit since the last undo; it may be null when the mark
        /// had no offset yet. Whether there is anything to go back to is kept in backupTaken.
        /// </summary>
        private Point? backupOffset = null;
        /// <summary>
        /// Set by the first TargetOffset assignment after construction or after Undo, and cleared
        /// only by Undo, so the backup holds the offset from before the first of a run of edits.
        /// </summary>
        private bool backupTaken;

        public HolderFiducialViewModel(IPerseusApplication application, HolderAlignmentViewModel holderAlignmentViewModel, ViewerControlViewModel viewerControlViewModel, FiducialInfo fiducial)
        {
            this.Application = application;
            this.fiducialInfo = fiducial;
            // Subscribe before anything else reads the fiducial, so that later target, image and
            // offset changes are re-announced as this view model's own properties.
            this.fiducialInfo.FiducialChanged += new EventHandler<FiducialChangedEventArgs>(fiducialInfo_FiducialChanged);

            // Going through the property setter creates BackCommand and disables it, because
            // backupTaken is still false here.
            this.BackupOffset = null;

            this.HolderAlignmentViewModel = holderAlignmentViewModel;
            this.HolderAlignmentViewModel.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(HolderAlignmentViewModel_PropertyChanged);

            this.ViewerControlViewModel = viewerControlViewModel;
            this.ViewerControlViewModel.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(ViewerControlViewModel_PropertyChanged);

            // The stage handler is hooked only when a microscope manager exists at construction;
            // without one, the rotations fall back to the defined angle and the viewer rotation.
            if (application.ActiveMicroscopeManager != null)
            {
                application.ActiveMicroscopeManager.CurrentStagePositionChanged += new EventHandler<StagePositionChangedEventArgs>(ActiveMicroscopeManager_CurrentStagePositionChanged);
            }

            this.CalculateZoomFactor();
            // This reads GuideImageSource, which loads and caches the guide image from disk as a
            // side effect.
            this.CalculateInitialZoomFactor();
        }

        private void ViewerControlViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the apparent rotation depends on the viewer rotation; FiducialRotation uses the
            // stage angle alone.
            if (e.PropertyName == "ViewerRotation")
            {
                OnPropertyChanged("FiducialApparentRotation");
            }
        }

        private void ActiveMicroscopeManager_CurrentStagePositionChanged(object sender, StagePositionChangedEventArgs e)
        {
            // Both rotations read the stage R angle, so any stage move may change both.
            OnPropertyChanged("FiducialRotation");
            OnPropertyChanged("FiducialApparentRotation");
        }

        void HolderAlignmentViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A new holder local offset can change the angle GetFiducialAngle returns, so both
            // rotations are re-announced.
            if (e.PropertyName == "HolderLocalOffset")
            {
                OnPropertyChanged("FiducialRotation");
                OnPropertyChanged("FiducialApparentRotation");
            }
        }

        void fiducialInfo_FiducialChanged(object sender, FiducialChangedEventArgs e)
        {
            // Each change name is mapped to the view model properties derived from it; names with
            // no case fall through to the common steps below.
            switch (e.PropertyChangedName)
            {
                case "TargetOffset":
                    // Acquired is computed from TargetOffset, so it is announced together with it.
                    OnPropertyChanged("Acquired");
                    OnPropertyChanged("TargetOffset");
                    break;

                case "TargetImage":
                    // The zoom factor is recomputed before the image notifications, so a view that
                    // reloads the target image reads the new zoom factor as well.
                    CalculateZoomFactor();
                    OnPropertyChanged("TargetImagePath");
                    OnPropertyChanged("TargetImageSource");
                    break;

                case "InitialImage":
                    CalculateInitialZoomFactor();
                    OnPropertyChanged("InitialImagePath");
                    OnPropertyChanged("InitialImageSource");
                    break;

                case "InitialLocationOffset":
                    OnPropertyChanged("InitialOffset");
                    break;
            }

            // UpdateState is handed to Asynchronize so that GotoFiducialCommand follows whether a
            // target offset now exists.
            Asynchronize(UpdateState);

            // The holder alignment model is told about every fiducial change, whether or not a
            // case above matched it.
            this.HolderAlignmentViewModel.UpdateFiducial(this, e);
        }

        private void CalculateZoomFactor()
        { 
            if (this.fiducialInfo.TargetImage != null)
            {
                // Example: a 100 µm field width and a 10 µm defined fiducial width give 100 / (10
                // × 1.5) ≈ 6.67, so the fiducial fills about two thirds of the view.
                double fovWidth = this.fiducialInfo.TargetImage.HorizontalFieldWidth.RawValue; //in meters
                double definedFidWidth = this.fiducialInfo.Definition.Size.Width.RawValue;	//in meters
                this.CenterZoomFactor = fovWidth/(definedFidWidth*1.5);
            }
            else
            {
                this.CenterZoomFactor = 1;
            }
        }

        private void CalculateInitialZoomFactor()
        {
            // All three inputs are needed: the initial image supplies the field width, and the
            // guide bitmap and the reference image supply its width in pixels and the metres per
            // pixel.
            if (this.fiducialInfo.InitialImage != null && this.GuideImageSource != null && this.fiducialInfo.GetReferenceImage() != null)
            {
                var guideImagePixSizeWidth = ((BitmapSource)this.GuideImageSource).PixelWidth; //in pixels
                var referenceImagePixSizeWidth = this.fiducialInfo.GetReferenceImage().PixelSizeWidth.ToRendarioType(); //in meters/pixel
                // Example: a guide bitmap 1000 pixels wide with a reference pixel size of 1 µm
                // gives a 1 mm guide field; a 2 mm initial field width then gives an
                // InitialZoomFactor of 2.
                var guideImageFovWidth = referenceImagePixSizeWidth * guideImagePixSizeWidth; //in meters

                this.InitialZoomFactor = this.fiducialInfo.InitialImage.HorizontalFieldWidth / guideImageFovWidth;
            }
            else
            {
                this.InitialZoomFactor = 20;
            }

        }
        
        /// <summary>
        /// Gets the bitmap source from image path
        /// </summary>
        /// <param name="imagePath"></param>
        /// <returns></returns>
        private BitmapSource GetBitmapSource(string imagePath)
        {
            if (imagePath == null)
            {
                return null;
            }

            // A missing file yields null rather than an exception, so an image whose file has been
            // removed shows as empty.
            if (!File.Exists(imagePath))
            {
                return null;
            }

            var bitmap = new BitmapImage();
            // FileShare.ReadWrite lets the file be opened while another handle has it open for
            // writing.
            using (var imageStream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                bitmap.BeginInit();
                bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                // OnLoad decodes all pixels during EndInit, which is what allows the stream to be
                // disposed at the end of the using block.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = imageStream;
                bitmap.EndInit();
            }

            return ImageUtilities.Recode(bitmap, 0, 0);
        }

        public FiducialInfo Fiducial
        {
            get { return this.fiducialInfo; }
        }
        private IPerseusApplication Application { get; set; }
        private HolderAlignmentViewModel HolderAlignmentViewModel { get; set; }
        private ViewerControlViewModel ViewerControlViewModel { get; set; }
        public string DisplayName
        {
            get { return this.fiducialInfo.Name; }
        }

        public string TargetImagePath
        {
            get 
            {
                if (this.fiducialInfo.TargetImage == null)
                {
                    return null;
                }

                // The stored image path is resolved against the current project's folder, so this
                // needs a project to be open.
                return this.fiducialInfo.TargetImage.GetFullImagePath(this.Application.ProjectManager.CurrentProject.FileSystemLocation);
            }
        }

        public ImageSource TargetImageSource
        {
            // Not cached: each read loads the file again, which lets a replaced target image show
            // once TargetImageSource is announced.
            get { return GetBitmapSource(this.TargetImagePath); }
        }

        public string ReferenceImagePath
        {
            get { return this.fiducialInfo.GetReferenceImage()?.FilePath; }
        }

        public ImageSource ReferenceImageSource
        {
            get 
            {
                // Loaded on the first read and kept in the field; nothing here clears it
                // afterwards.
                if (this.referenceImageSource == null)
                {
                    referenceImageSource = this.GetBitmapSource(this.ReferenceImagePath);
                }

                return this.referenceImageSource; 
            }
        }

        public string GuideImagePath
        {
            get { return this.fiducialInfo.GetGuidanceImagePath(); }
        }

        public System.Windows.Point? GuideOffset
        {
            // The guide offset is fixed at the origin (0, 0).
            get { return new Point(0, 0); }
        }

        public ImageSource GuideImageSource
        {
            get 
            {
                // Cached like the reference image; the constructor's CalculateInitialZoomFactor is
                // usually what triggers the load.
                if (this.guideImageSource == null)
                {
                    this.guideImageSource = this.GetBitmapSource(this.GuideImagePath);
                }

                return this.guideImageSource; 
            }
        }

        /// <summary>
        /// Gets the rotation assocaited with the fiducial (relative to the sample)
        /// </summary>
        /// <remarks>
        /// If the current microscope provides stage positions then this will be the current
        /// fiducial rotation will be a combination of the fidcuial's defined rotation as well
        /// as the stage's current rotation
        /// </remarks>
        public double FiducialRotation
        {
            get
            {
                // When there is no microscope manager, or the stage reports no R value, the
                // defined fiducial angle is returned instead.
                if (this.Application.ActiveMicroscopeManager != null)
                {
                    Position stagePosition = this.Application.ActiveMicroscopeManager.CurrentStagePosition;
                    if (stagePosition.R != null)
                    {
                        return this.Fiducial.GetFiducialAngle(this.Application.ActiveMicroscopeManager.CurrentStagePosition.R.Value.ToQuantity()).GetValue(Rendario.Common.Quantities.AngleUnit.Degree);
                    }
                }

                return this.Fiducial.GetDefinedFiducialAngle().GetValue(Rendario.Common.Quantities.AngleUnit.Degree);
            }
        }

        /// <summary>
        /// Gets the angle for the fiducial by the viewer    
        /// </summary>
        public double FiducialApparentRotation
        {
            get
            {
                if (this.Application.ActiveMicroscopeManager != null)
                {
                    Position stagePosition = this.Application.ActiveMicroscopeManager.CurrentStagePosition;
                    if (stagePosition.R != null)
                    {
                        // Example: a stage R of 30° and a viewer rotation of 10° ask
                        // GetFiducialAngle for 40°; the result is returned in degrees.
                        return this.Fiducial.GetFiducialAngle(this.Application.ActiveMicroscopeManager.CurrentStagePosition.R.Value.ToQuantity() + (Rendario.Common.Quantities.Angle)this.ViewerControlViewModel.ViewerRotation).GetValue(Rendario.Common.Quantities.AngleUnit.Degree);
                    }
                }

                // Without a stage angle, only the viewer rotation is passed to GetFiducialAngle.
                return this.Fiducial.GetFiducialAngle((Rendario.Common.Quantities.Angle)this.ViewerControlViewModel.ViewerRotation).GetValue(Rendario.Common.Quantities.AngleUnit.Degree);
            }
        }

        private Point? BackupOffset
        {
            get { return this.backupOffset; }
            set
            {
                this.backupOffset = value;
                // BackCommand is enabled from backupTaken rather than from the value, because a
                // valid backup may itself be null.
                this.BackCommand.SetCanExecute(this.backupTaken);
            }
        }

        public bool IsSelected
        {
            get { return this.fiducialInfo.IsSelected; }
            set
            {
                // Only a real change is written to the fiducial and announced, so bindings that
                // set the same value cause no notification loop.
                if (this.fiducialInfo.IsSelected != value)
                {
                    this.fiducialInfo.IsSelected = value;
                    this.OnPropertyChanged("IsSelected");
                }
            }
        }

        public Point? TargetOffset
        {
            get { return this.fiducialInfo.TargetOffset; }
            set
            {
                // Example: starting from (5, 3), setting (7, 4) and then (8, 4) saves (5, 3) only
                // once, and Undo goes back to (5, 3).
                if (!this.backupTaken)
                {
                    this.backupTaken = true;
                    this.BackupOffset = this.fiducialInfo.TargetOffset;
                }

                // No notification is raised here; TargetOffset and Acquired are announced from
                // fiducialInfo_FiducialChanged.
                this.fiducialInfo.SetTargetLocation(value);
            }
        }

        public string LastImagePath
        {
            get
            {
                if (this.fiducialInfo.FiducialImageLayer == null)
                {
                    return null;
                }

                return this.fiducialInfo.FiducialImageLayer.GetFullImagePath(this.Application.ProjectManager.CurrentProject.FileSystemLocation);
            }
        }


        public Point? LastOffset
        {
            get { return this.fiducialInfo.LastLocationOffset; }
        }

        public string InitialImagePath
        {
            get
            {
                if (this.fiducialInfo.InitialImage == null)
                {
                    return null;
                }

                return this.fiducialInfo.InitialImage.GetFullImagePath(this.Application.ProjectManager.CurrentProject.FileSystemLocation);
            }
        }

        public ImageSource InitialImageSource
        {
            get { return GetBitmapSource(this.InitialImagePath); }
        }

        public Point? InitialOffset
        {
            get { return this.fiducialInfo.InitialLocationOffset; }
        }

        public Visibility FiducialVisible
        {
            get
            {
                // Hidden rather than Collapsed keeps the element's layout space while the fiducial
                // is not initialized.
                if (!this.fiducialInfo.Initialized)
                {
                    return Visibility.Hidden;
                }

                return Visibility.Visible;
            }
        }

        public bool Acquired
        {
            // True when any target offset is set, including (0, 0).
            get { return this.TargetOffset != null; }
        }

        /// <summary>
        /// Set whether the fiducial can be acquired or not
        /// </summary>
        /// <param name="canAcquire">true if the fiducial can be acquired; false if not</param>
        public void SetCanAcquire(bool canAcquire)
        {
            // Called from outside, so whether reacquiring is allowed is set by the caller rather
            // than by any state kept here.
            this.ReacquireCommand.SetCanExecute(canAcquire);
        }

        private void UpdateState()
        {
            // Going to the fiducial is possible only once it has a target location.
            this.GotoFiducialCommand.SetCanExecute(this.fiducialInfo.TargetOffset != null);
        }

        public bool CenterOnFiducial
        {
            get
            {
                return centerOnFidcuial;
            }
            set
            {
                // There is no equality check, so setting the same value still raises
                // PropertyChanged; GotoFiducial relies on this.
                centerOnFidcuial = value;
                OnPropertyChanged("CenterOnFiducial");
            }
        }

        public double CenterZoomFactor
        {
            get { return centerZoomFactor; }
            set
            {
                centerZoomFactor = value;
                OnPropertyChanged("CenterZoomFactor");
            }
        }

        public double InitialZoomFactor
        {
            get { return initialZoomFactor; }
            set
            {
                initialZoomFactor = value;
                OnPropertyChanged("InitialZoomFactor");
            }
        }

        public RelayCommand GotoFiducialCommand
        {
            get
            {
                if (this.gotoFiducialCommand == null)
                {
                    // Created on first read and reused afterwards; UpdateState and SetCanExecute
                    // change the enablement of this same instance.
                    this.gotoFiducialCommand = new RelayCommand((param) =>
                    {
                        this.GotoFiducial(true);
                    });
                }

                return this.gotoFiducialCommand;
            }
        }

        

        public RelayCommand ResetViewCommand
        {
            get
            {
                if (this.resetViewCommand == null)
                {
                    this.resetViewCommand = new RelayCommand((param) =>
                    {
                        // Uses the same toggle path as GotoFiducialCommand, but ends with
                        // CenterOnFiducial set to false.
                        this.GotoFiducial(false);
                    });
                }

                return this.resetViewCommand;
            }
        }

        public RelayCommand BackCommand
        {
            get
            {
                if (this.backCommand == null)
                {
                    this.backCommand = new RelayCommand((param) =>
                    {
                        this.Undo();
                    });
                }

                return this.backCommand;
            }
        }

        public RelayCommand ReacquireCommand
        {
            get
            {
                if (this.reacquireCommand == null)
                {
                    this.reacquireCommand = new RelayCommand((param) =>
                    {
                        this.Reacquire();
                    });
                }

                return this.reacquireCommand;
            }
        }

        public RelayCommand ReacquireFiducialCommand
        {
            // These four commands belong to the HolderAlignmentViewModel and are only passed
            // through here so the fiducial's view can bind to them.
            get { return this.HolderAlignmentViewModel.ReacquireFiducialCommand; }
        }

        public RelayCommand SkipFiducialCommand
        {
            get { return this.HolderAlignmentViewModel.SkipFiducialCommand; }
        }

        public RelayCommand ContinueCommand
        {
            get { return this.HolderAlignmentViewModel.ContinueCommand; }
        }

        public RelayCommand AbortCommand
        {
            get { return this.HolderAlignmentViewModel.AbortCommand; }
        }

        public void GotoFiducial(bool centerOnFiducial)
        {
            // setting to false and then true
            // preserves the center on fiducial toggle switch's functionality 
            // with the target image's center bar
            this.CenterOnFiducial = !centerOnFiducial;
            // For true, the property goes to false and then to true; for false, it goes to true
            // and then to false. Either way, two notifications are raised even if the value is
            // unchanged.
            this.CenterOnFiducial = centerOnFiducial;
        }

        public void Undo()
        {
            // The saved offset may be null, in which case the target location is cleared and
            // Acquired becomes false.
            this.fiducialInfo.SetTargetLocation(this.BackupOffset);
            // The flag has to be cleared before BackupOffset is assigned, because its setter reads
            // backupTaken to disable BackCommand.
            this.backupTaken = false;
            this.BackupOffset = null;
            // Raised here as well, so the binding is refreshed even when SetTargetLocation did not
            // raise a change.
            this.OnPropertyChanged("TargetOffset");
        }

        public void Reacquire()
        {
            // The fiducial itself is passed as the command parameter, so the alignment model knows
            // which mark to acquire.
            this.HolderAlignmentViewModel.AcquireFiducialCommand.Execute(this.fiducialInfo);
        }
    }
}
