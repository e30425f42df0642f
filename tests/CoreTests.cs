/*
 * Exercises the application core through xUnit facts. It covers project creation, saving, and
 * reloading and history listing across two application starts. It also covers importing a project
 * (cloning a listed one or renaming an unlisted one in place) and background deletion, the
 * watcher's event stream, settings persisted across a new configuration manager, bug report
 * contents, and the job director's queue, events, reordering, stopping and preemption. Background
 * operations are awaited through a finished event that sets a ManualResetEventSlim with a timeout,
 * so a missing event fails the test instead of hanging it. The job facts share one Job subclass
 * whose optional gate keeps a job current until released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Interfaces.Settings;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace Perseus.Tests
{
    public class CoreTests : AppDataFixture
    {

        /// <summary>
        /// Returns the exception carried by the finished event, or null when the operation
        /// succeeded, and fails the test if the event does not arrive within 20 seconds.
        /// </summary>
        private static Exception Await(Action<EventHandler<ProjectLoadInBackgroundFinishedEventArgs>> subscribe, Action start)
        {
            Exception error = null;
            var done = new ManualResetEventSlim();
            // The handler is attached before start runs, so an event raised at once, even on the
            // calling thread, still sets done.
            subscribe((s, e) => { error = e.Exception; done.Set(); });
            start();
            Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
            return error;
        }

        [Fact]
        public void ProjectIsSavedAndReadBackByTheNextStartAndListedInTheHistory()
        {
            var app = Start();
            // The microscope is the plug-in found beside the application.
            Assert.Equal(global::Perseus.Microscope.Offline.OfflineMicroscopePlugin.OfflinePluginGuid, app.ActiveMicroscopeManager.PluginGuid);
            string dataFolder = app.ProjectManager.ProjectDataFolder;
            var project = app.ProjectManager.NewProject("Sample A", "first sample", dataFolder, true);
            Assert.Same(project, app.ProjectManager.CurrentProject);
            // Once the project exists, its name in that data folder counts as taken.
            Assert.False(app.ProjectManager.IsProjectDataFolderAvailable("Sample A", dataFolder));
            project.LayerGroups.Add(new LayerGroup { DisplayName = "Overview" });
            project.Description = "first sample, edited";
            // Saving before Quit is what lets the second start read the edited description and the
            // added group.
            app.ProjectManager.SaveProject(false);
            app.Quit();

            var next = Start();
            // The history must hold exactly one entry, the project created above, or Single
            // throws.
            var entry = next.ConfigurationManager.GetSettings<IProjectHistory>().Projects.Single();
            Assert.Equal(project.Guid, entry.Guid);
            // The name is read from the stored location without loading the project.
            Assert.Equal("Sample A", next.ProjectManager.ReadProjectName(entry.FileSystemLocation));
            var error = Await(h => next.ProjectManager.ProjectLoadInBackgroundFinished += h,
                () => next.ProjectManager.LoadProjectInBackground(entry.FileSystemLocation));
            Assert.Null(error);
            var read = next.ProjectManager.CurrentProject;
            Assert.Equal("first sample, edited", read.Description);
            Assert.Equal(project.LayerGroups.Select(g => g.DisplayName), read.LayerGroups.Select(g => g.DisplayName));
            // A second project with a name already used in the same data folder is rejected with
            // ProjectException.
            Assert.Throws<Rendario.Applications.Perseus.BaseExceptions.ProjectException>(
                () => next.ProjectManager.NewProject("Sample A", "", dataFolder, false));
        }

        [Fact]
        public void ImportRenamesInPlaceOrClonesAListedProjectAndDeleteRemovesIt()
        {
            var app = Start();
            // The source lies outside the project data folder but still enters the history, as the
            // check after the delete shows.
            var source = app.ProjectManager.NewProject("Original", "d", Path.Combine(appData, "elsewhere"), false);
            var error = Await(h => app.ProjectManager.ProjectLoadInBackgroundFinished += h,
                () => app.ProjectManager.ImportProjectInBackground("Copy", source.FileSystemLocation));
            Assert.Null(error);
            var copy = app.ProjectManager.CurrentProject;
            Assert.Equal("Copy", copy.DisplayName);
            Assert.NotEqual(source.Guid, copy.Guid);
            Assert.Equal(Path.Combine(app.ProjectManager.ProjectDataFolder, "Copy"), copy.FileSystemLocation);

            var done = new ManualResetEventSlim();
            app.ProjectManager.ProjectDeleteInBackgroundFinished += (s, e) => { error = e.Exception; done.Set(); };
            // Deleting the current project removes its folder, clears the current project and
            // drops only its own history entry.
            app.ProjectManager.DeleteProjectInBackground(copy.Guid);
            Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
            Assert.Null(error);
            Assert.False(Directory.Exists(copy.FileSystemLocation));
            Assert.Null(app.ProjectManager.CurrentProject);
            var history = app.ConfigurationManager.GetSettings<IProjectHistory>().Projects;
            Assert.Equal(new[] { source.Guid }, history.Select(p => p.Guid));

            // A project not in the history is imported where it is, under the new name.
            history.Clear();
            // history is the live settings list, so clearing it makes the source unlisted. The
            // import then keeps the source's Guid and folder, writes the new name into the stored
            // project, and puts the renamed entry back into the same list.
            error = Await(h => app.ProjectManager.ProjectLoadInBackgroundFinished += h,
                () => app.ProjectManager.ImportProjectInBackground("Renamed", source.FileSystemLocation));
            Assert.Null(error);
            Assert.Equal(source.Guid, app.ProjectManager.CurrentProject.Guid);
            Assert.Equal(source.FileSystemLocation, app.ProjectManager.CurrentProject.FileSystemLocation);
            Assert.Equal("Renamed", app.ProjectManager.ReadProjectName(source.FileSystemLocation));
            Assert.Equal("Renamed", history.Single().DisplayName);
        }

        [Fact]
        public void WatcherFollowsTheLayersOfTheCurrentProjectOnly()
        {
            // The configuration and project manager are built directly, without starting the
            // application, so only the watcher's own event forwarding is observed.
            var config = new PerseusConfigurationManager();
            var manager = new ProjectManager(config, null);
            var watcher = new ProjectWatcher(manager, null);
            var seen = new List<string>();
            watcher.ProjectChanged += (s, e) => seen.Add("project");
            watcher.LayerAdded += (s, e) => seen.Add("added " + e.Layer.DisplayName);
            watcher.LayerRemoved += (s, e) => seen.Add("removed " + e.Layer.DisplayName);
            watcher.TileLayerChanged += (s, e) => seen.Add("tiles " + e.PropertyChangedEventArgs.PropertyName);
            watcher.GroupPropertyChanged += (s, e) => seen.Add("group " + e.PropertyChangedEventArgs.PropertyName);

            // Passing true makes the new project current, which yields the first "project" event.
            // The project starts with at least one group, so index 0 exists.
            var project = manager.NewProject("Watched", "", Path.Combine(appData, "data"), true);
            var group = project.LayerGroups[0];
            var tiles = new TileLayer { DisplayName = "T" };
            group.Layers.Add(tiles);
            // While the layer is in the current project's group, its property changes come through
            // as tile layer changes.
            tiles.DisplayName = "T2";
            group.Visible = false;
            group.Layers.Remove(tiles);
            // After removal the layer is no longer followed, so this rename is not reported.
            tiles.DisplayName = "T3";
            // Clearing the current project yields the second "project" event. From then on the old
            // group's changes and additions are ignored.
            manager.SetCurrentProject(null);
            group.Visible = true;
            group.Layers.Add(new TileLayer { DisplayName = "late" });

            // Six events in this exact order. The visibility change reports as a group property,
            // and nothing after the project is cleared appears.
            Assert.Equal(new[] { "project", "added T", "tiles DisplayName", "group Visible", "removed T2", "project" }, seen);
        }

        [Fact]
        public void SettingsChangedAreReadBackAfterARestart()
        {
            var app = Start();
            // Each setting is changed on the object GetSettings returns. No explicit save is
            // called before a new manager reads them back.
            app.ConfigurationManager.GetSettings<IStitchingSettings>().StitchingPreset = 3;
            app.ConfigurationManager.GetSettings<IHistogramSettings>().WhiteTailPercent = 2.5f;
            app.ConfigurationManager.GetSettings<IUserInterfaceSettings>().LastWindowPosition = new System.Windows.Point(10, 20);
            app.ConfigurationManager.GetSettings<IProjectSettings>().ProjectDataFolder = Path.Combine(appData, "data");
            var viewer = app.ConfigurationManager.GetSettings<IViewerSettings>();
            string changed = null;
            viewer.PropertyChanged += (s, e) => changed = e.PropertyName;
            // Setting a viewer property raises PropertyChanged with that property's name.
            viewer.Use360ScanRotationFormat = true;
            Assert.Equal("Use360ScanRotationFormat", changed);
            // The literal exceeds int.MaxValue, so the unchecked cast keeps its bit pattern as a
            // negative int, which must round-trip unchanged.
            viewer.CursorColor = new ArgbColor(unchecked((int)0xFF102030));
            // Asking for a type that is not a settings interface yields null rather than throwing.
            Assert.Null(app.ConfigurationManager.GetSettings<IDisposable>());

            // A fresh manager sees every value written above, plus the untouched default data file
            // name.
            var next = new PerseusConfigurationManager();
            Assert.Equal(3, next.GetSettings<IStitchingSettings>().StitchingPreset);
            Assert.Equal(2.5f, next.GetSettings<IHistogramSettings>().WhiteTailPercent);
            Assert.Equal(new System.Windows.Point(10, 20), next.GetSettings<IUserInterfaceSettings>().LastWindowPosition);
            Assert.Equal(Path.Combine(appData, "data"), next.GetSettings<IProjectSettings>().ProjectDataFolder);
            Assert.True(next.GetSettings<IViewerSettings>().Use360ScanRotationFormat);
            Assert.Equal(unchecked((int)0xFF102030), next.GetSettings<IViewerSettings>().CursorColor.Argb);
            Assert.Equal("MapsProject.xml", next.GetSettings<IProjectSettings>().ProjectDataFilename);
        }

        [Fact]
        public void BugReportHoldsTheDescriptionContactAndLogs()
        {
            var app = Start();
            // The returned folder lies under the BugReports folder of the application data. It
            // holds Report.txt with the description and contact address, and a non-empty Logs
            // subfolder.
            string folder = new BugReport().GenerateBugReport(app, "The stage stops", "Ann", "ann@example.org");
            Assert.StartsWith(Path.Combine(appData, "BugReports"), folder);
            string report = File.ReadAllText(Path.Combine(folder, "Report.txt"));
            Assert.Contains("The stage stops", report);
            Assert.Contains("ann@example.org", report);
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(folder, "Logs")));
        }

        /// <summary>Reports half way, asks once, and waits for <see cref="Gate"/> when given one.</summary>
        private sealed class TestJob : Job
        {
            public TestJob(string name) : base(name) { }
            /// <summary>
            /// Null lets Execute finish straight after the warning. When set, the job stays running
            /// until the gate opens or a stop is requested.
            /// </summary>
            public ManualResetEventSlim Gate;
            /// <summary>
            /// Nullable, so "never asked" stays distinguishable from a false answer.
            /// </summary>
            public bool? WarningAnswer;

            protected override void Execute()
            {
                ReportProgress(0.5, "half way");
                WarningAnswer = RaiseWarning("check");
                // Waiting in 10 ms slices lets the loop see StopRequested and return early instead
                // of blocking on the gate.
                while (Gate != null && !Gate.Wait(10))
                {
                    if (StopRequested)
                        return;
                }
            }
        }

        [Fact]
        public void QueuedJobRunsToCompletedAndTheDirectorEventsFollow()
        {
            var director = new JobDirector();
            var job = new TestJob("A");
            var events = new List<string>();
            var done = new ManualResetEventSlim();
            // The handler reads director.State at the time of each change, giving one entry for
            // entering Running and one for returning to Idle.
            director.StateChanged += (s, e) => events.Add(director.State == JobState.Idle ? "State:Idle" : "State:" + director.State);
            director.JobStarted += (s, e) => events.Add("Started:" + e.Job.DisplayName);
            director.ProgressChanged += (s, e) => { if (director.Progress == 0.5) events.Add("Progress:0.5"); };
            // Setting CanContinue to false is the answer RaiseWarning hands back to the job, which
            // the later WarningAnswer check confirms.
            director.Warning += (s, e) => { events.Add("Warning:" + e.Warning); e.CanContinue = false; };
            director.JobCompleted += (s, e) => events.Add("Completed:" + e.Job.State);
            // The current job turning null marks the queue as drained.
            director.CurrentJobChanged += (s, e) => { if (e.CurrentJob == null) done.Set(); };

            director.QueueJob(job);
            Assert.True(director.CanStart);
            director.Start();
            Assert.True(done.Wait(TimeSpan.FromSeconds(10)));

            Assert.Equal(JobState.Completed, job.State);
            Assert.False(job.WarningAnswer);
            Assert.Empty(director.QueuedJobs);
            Assert.Equal(JobState.Idle, director.State);
            // The director reports running before the job starts. It reports the job's completion
            // before going idle.
            Assert.Equal(new[] { "State:Running", "Started:A", "Progress:0.5", "Warning:check", "Completed:Completed", "State:Idle" }, events);
        }

        [Fact]
        public void QueueReorderingKeepsTheRunningJobFirst()
        {
            var director = new JobDirector();
            var a = new TestJob("A") { Gate = new ManualResetEventSlim() };
            var b = new TestJob("B");
            var c = new TestJob("C");
            foreach (var job in new[] { a, b, c })
                director.QueueJob(job);
            Func<string> order = () => string.Concat(director.QueuedJobs.Select(j => j.DisplayName));

            // Starting from ABC: C to front gives CAB, C to back gives ABC again, B forward one
            // swaps it with A for BAC, and B back one restores ABC.
            director.BringJobToFront(c);
            Assert.Equal("CAB", order());
            director.SendJobToBack(c);
            director.BringJobForward(b);
            Assert.Equal("BAC", order());
            director.SendJobBack(b);
            Assert.Equal("ABC", order());

            var started = new ManualResetEventSlim();
            director.JobStarted += (s, e) => started.Set();
            director.Start();
            Assert.True(started.Wait(TimeSpan.FromSeconds(10)));
            // With A running it must stay first. C to front gives ACB, dequeuing the running A
            // leaves ACB, and C forward cannot pass A.
            director.BringJobToFront(c);
            director.DequeueJob(a);
            director.BringJobForward(c);
            Assert.Equal("ACB", order());
            // Everything is cleared except the running A.
            director.ClearQueueOfAllButCurrentJob();
            Assert.Equal("A", order());

            // Stopping leaves the interrupted job queued for the next start.
            var idle = new ManualResetEventSlim();
            // Subscribed before Stop so the return to Idle is not missed.
            director.StateChanged += (s, e) => { if (director.State == JobState.Idle) idle.Set(); };
            director.Stop();
            Assert.True(idle.Wait(TimeSpan.FromSeconds(10)));
            // The interrupted job ends Stopped yet remains queued for the next start.
            Assert.Equal(JobState.Stopped, a.State);
            Assert.Equal("A", order());
        }

        [Fact]
        public void PreemptingJobRunsFirstAndTheInterruptedJobRunsAgainAfterIt()
        {
            var director = new JobDirector();
            var first = new TestJob("first") { Gate = new ManualResetEventSlim() };
            var urgent = new TestJob("urgent");
            var started = new List<string>();
            var firstStarted = new ManualResetEventSlim();
            var idle = new ManualResetEventSlim();
            director.JobStarted += (s, e) => { started.Add(e.Job.DisplayName); if (e.Job == first) { firstStarted.Set(); } };
            // Any completion opens first's gate, so once urgent completes, the second run of first
            // can finish.
            director.JobCompleted += (s, e) => first.Gate.Set();
            director.CurrentJobChanged += (s, e) => { if (e.CurrentJob == null) idle.Set(); };

            director.QueueJob(first);
            director.Start();
            Assert.True(firstStarted.Wait(TimeSpan.FromSeconds(10)));
            // Preemption interrupts first, runs urgent, then starts first again. That is why first
            // appears twice in the started list and both jobs end Completed.
            director.PreemptJob(urgent);
            Assert.True(idle.Wait(TimeSpan.FromSeconds(10)));

            Assert.Equal(new[] { "first", "urgent", "first" }, started);
            Assert.Equal(JobState.Completed, urgent.State);
            Assert.Equal(JobState.Completed, first.State);
        }
    }
}
