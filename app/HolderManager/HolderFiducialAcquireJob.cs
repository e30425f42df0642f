using System;
using System.Collections.Generic;
using System.IO;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Tiling;
using Rendario.Applications.SAL;
using BaseLength = Rendario.Applications.Perseus.Base.Types.Length;
using BasePosition = Rendario.Applications.Perseus.Base.Types.Position;

namespace Rendario.Applications.Perseus.HolderManager
{
    /// <summary>Called when a fiducial acquisition has finished.</summary>
    public delegate void AcquireFinishedDelegate();

    /// <summary>One fiducial to acquire, optionally at a stage location the user gave.</summary>
    public class FiducialRequest
    {
        public FiducialRequest(FiducialInfo fiducial, Position? location)
        {
            Fiducial = fiducial;
            Location = location;
        }

        public FiducialInfo Fiducial { get; }

        /// <summary>Where to look for the fiducial; null: where it is expected.</summary>
        public Position? Location { get; set; }
    }

    /// <summary>
    /// Acquires the fiducials of a holder, one request after the other: moves the stage to where
    /// the fiducial is looked for, takes an image there, and asks the user (through
    /// <see cref="PromptForUser"/>, or <see cref="PromptForAdjust"/> when a target point is already
    /// known) to confirm or place the fiducial's target in the image. The prompt blocks the job until
    /// the answer comes: Continue records the fiducial as found at the stage position plus the target
    /// offset, Reacquire takes the image again, Skip leaves the fiducial, Abort ends the job.
    /// </summary>
    public class HolderFiducialAcquireJob : Job
    {
        private readonly HolderLayer holder;
        private readonly List<FiducialRequest> requests;
        private readonly bool noStageMove;
        private readonly bool noParameterSet;
        private readonly IPluginContainer pluginContainer;

        /// <param name="noStageMove">Take the images where the stage is.</param>
        /// <param name="noParameterSet">Keep the microscope's field width.</param>
        /// <param name="pluginContainer">Gives the microscope and the camera; null takes the application's.</param>
        public HolderFiducialAcquireJob(HolderLayer holder, List<FiducialRequest> requests, bool noStageMove, bool noParameterSet, IPluginContainer pluginContainer)
            : base("Acquire fiducials of " + holder.DisplayName)
        {
            this.holder = holder;
            this.requests = new List<FiducialRequest>(requests);
            this.noStageMove = noStageMove;
            this.noParameterSet = noParameterSet;
            this.pluginContainer = pluginContainer;
        }

        /// <summary>Asks the user to place the fiducial's target in the new image; blocks until answered.</summary>
        public Func<FiducialInfo, string, AdjustResponse> PromptForUser { get; set; }

        /// <summary>Asks the user to check or adjust the fiducial's target; blocks until answered.</summary>
        public Func<FiducialInfo, string, AdjustResponse> PromptForAdjust { get; set; }

        /// <summary>Told which request is being worked on.</summary>
        public Action<FiducialRequest> AcitveFiducialRequestChanged { get; set; }

        protected override void Execute()
        {
            var plugins = pluginContainer ?? JobContext.PluginContainer ?? throw new InvalidOperationException("No plug-ins are loaded.");
            var microscope = plugins.GetCurrentService<IMicroscopeManager>() ?? throw new InvalidOperationException("No microscope is available.");
            var camera = plugins.GetCurrentService<IHolderAcquisition>() ?? throw new InvalidOperationException("The microscope cannot take fiducial images.");
            var project = JobContext.CurrentProject();
            string imageFolder = Path.Combine(project?.FileSystemLocation ?? Path.GetTempPath(), "Fiducials");
            Directory.CreateDirectory(imageFolder);

            for (int i = 0; i < requests.Count; i++)
            {
                var request = requests[i];
                var fiducial = request.Fiducial;
                AcitveFiducialRequestChanged?.Invoke(request);
                ReportProgress((double)i / requests.Count, "Acquiring fiducial " + fiducial.Name);
                if (!noParameterSet && fiducial.Definition.Width > 0)
                    microscope.Hfw = BaseLength.FromMeters(fiducial.Definition.Width * 4);
                while (true)
                {
                    if (StopRequested)
                        return;
                    if (!noStageMove)
                        microscope.MoveTo(this, Target(request, microscope));
                    var stage = microscope.CurrentStagePosition;
                    // A TIFF, which the fiducial views can decode.
                    string file = Path.Combine(imageFolder, fiducial.Name + ".tif");
                    using (var image = camera.AcquireImage())
                        TiffWriter.Save(new[] { image }, file);
                    fiducial.TargetImage = new FiducialImage(file, microscope.Hfw.Meters);

                    AdjustResponse response;
                    if (fiducial.TargetOffset == null)
                        response = PromptForUser(fiducial, "Place the target on fiducial '" + fiducial.Name + "' in the image.");
                    else
                        response = PromptForAdjust(fiducial, "Check the target of fiducial '" + fiducial.Name + "' in the new image.");

                    // Ends the job (a stopped job would stay queued and be run again).
                    if (response == AdjustResponse.Abort)
                        return;
                    if (response == AdjustResponse.Skip)
                        break;
                    if (response == AdjustResponse.Continue)
                    {
                        var offset = fiducial.TargetOffset ?? new System.Windows.Point();
                        fiducial.SetFound(stage.X.GetValueOrDefault().Meters + offset.X, stage.Y.GetValueOrDefault().Meters + offset.Y,
                            stage.R.GetValueOrDefault().Degrees, fiducial.TargetImage);
                        break;
                    }
                }
            }
        }

        /// <summary>The request's location, else the user's location of the fiducial, else where it is expected.</summary>
        private static BasePosition Target(FiducialRequest request, IMicroscopeManager microscope)
        {
            var current = microscope.CurrentStagePosition;
            Position? location = request.Location ?? (request.Fiducial.UserLocation.X != null ? request.Fiducial.UserLocation : (Position?)null);
            if (location != null)
            {
                var position = location.Value.ToBase();
                position.R = position.R ?? current.R;
                return position;
            }
            var expected = request.Fiducial.GetExpectedStageLocation(current.R.GetValueOrDefault().ToRendarioType());
            return new BasePosition(expected.X.ToBase(), expected.Y.ToBase(), null, current.R);
        }
    }
}
