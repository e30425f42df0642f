/*
 * Exercises the plugin services one at a time: the message service with nobody answering, the
 * licence manager, layout navigation, layer selection, moving and deleting layers, background job
 * tasks, dispatching, system and per-layer locks, and unit and rectangle conversions. Tests that
 * need a project build a ProjectManager, put a PerseusProject with layer groups into it, and make
 * it current. Events are counted or collected into lists, so the assertions check which
 * notifications were raised and in what order, as well as the final state.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace Perseus.Tests
{
    /// <summary>
    /// Through AppDataFixture each test instance gets its own appData folder and PERSEUS_APPDATA
    /// setting, and xUnit disposes the instance after the test.
    /// </summary>
    public class ServicesTests : AppDataFixture
    {
        [Fact]
        public void AQuestionNobodyAnswersIsCancelledAndItsDialogKeepsWhatItIsTold()
        {
            var service = new MessageService();

            // With no handler answering, both a plain message and a directory prompt come back as
            // Cancel.
            Assert.Equal(ShowMessageResult.Cancel, service.ShowMessage("m", "c"));
            Assert.Equal(PromptResult.Cancel, service.PromptForDirectory("/tmp", "d").Result);
            // The handler passed in is empty; the returned dialog must still record progress and
            // closing even though nothing is displayed.
            var dialog = service.ShowProgressDialog("Export", "start", (s, e) => { });
            dialog.UpdateProgress(40);
            dialog.Close();
            // The cast shows that the returned dialog is a MessageService.UnshownDialog, whose
            // Progress and IsClosed keep what it was told.
            var unshown = (MessageService.UnshownDialog)dialog;
            Assert.Equal(40, unshown.Progress);
            Assert.True(unshown.IsClosed);
        }

        [Fact]
        public void TheLicenceGrantsNothingAndRefusesATrial()
        {
            ILicenseManager licence = new LicenseManager();

            // Enum.GetValues covers every LicensingOption, so an option added to the enum is
            // checked here too and must also be refused.
            foreach (LicensingOption option in Enum.GetValues(typeof(LicensingOption)))
                Assert.False(licence.IsLicensed(option));
            Assert.False(licence.IsValid);
            Assert.False(licence.IsTrialLicense);
            Assert.False(licence.CanCreateProjects);
            Assert.Empty(licence.CurrentLicensingOptions);
            // StartTrialLicense throws InvalidOperationException, and the next assertion checks
            // that the failed call left IsTrialLicense false.
            Assert.Throws<InvalidOperationException>(() => licence.StartTrialLicense());
            Assert.False(licence.IsTrialLicense);
        }

        [Fact]
        public void LayoutsAreEnteredAndLeftInOrder()
        {
            var layouts = new LayoutService();
            var changed = new List<string>();
            // Property names are recorded so the test can check which notifications a layout
            // change raises.
            layouts.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            // Project changes are allowed in the starting layout; entering another layout turns
            // CanChangeProject off until the final return.
            Assert.True(layouts.CanChangeProject);

            layouts.ProceedToLayout(layouts.LiveImagingLayout);
            Assert.Same(layouts.LiveImagingLayout, layouts.ActualLayout);
            Assert.False(layouts.CanChangeProject);
            Assert.Contains("ActualLayout", changed);
            Assert.Contains("LiveImagingVisibility", changed);

            // ZStackViewer is entered on top of LiveImaging, so the two returns below first leave
            // a layout that is not the active one, then the active one.
            layouts.ProceedToLayout(layouts.ZStackViewerLayout);
            layouts.ReturnFromLayout(layouts.LiveImagingLayout);      // not shown: only forgotten
            Assert.Same(layouts.ZStackViewerLayout, layouts.ActualLayout);
            // Because LiveImaging was already dropped, returning from ZStackViewer goes straight
            // to MainLayout and re-enables project changes.
            layouts.ReturnFromLayout(layouts.ZStackViewerLayout);
            Assert.Same(layouts.MainLayout, layouts.ActualLayout);
            Assert.True(layouts.CanChangeProject);
        }

        [Fact]
        public void SelectionReplacesAddsAndToggles()
        {
            var projects = new Rendario.Applications.Perseus.App.ProjectManager(null, null);
            var selection = new SelectionService(projects);
            var project = new PerseusProject("p", "", null);
            // inner is nested inside a, so selection is tested on a layer below the project's
            // top-level groups as well.
            LayerGroup a = new LayerGroup { DisplayName = "A" }, b = new LayerGroup { DisplayName = "B" }, inner = new LayerGroup { DisplayName = "inner" };
            a.Layers.Add(inner);
            project.LayerGroups.Add(a);
            project.LayerGroups.Add(b);
            int selectionEvents = 0, currentEvents = 0;
            selection.SelectedLayersChanged += (s, e) => selectionEvents++;
            selection.CurrentLayerChanged += (s, e) => currentEvents++;
            // The handlers are attached before SetCurrentProject, so any events raised by the
            // project switch also count toward the totals checked at the end.
            projects.SetCurrentProject(project);

            // Select with no mode replaces the selection; Add appends, so the selection becomes {
            // a, inner } with inner as CurrentLayer.
            selection.Select(a);
            selection.Select(inner, SelectMode.Add);
            Assert.Equal(new ILayer[] { a, inner }, selection.SelectedLayers);
            Assert.Same(inner, selection.CurrentLayer);

            // Toggling inner removes it, and CurrentLayer falls back to a, the remaining selected
            // layer.
            selection.Select(inner, SelectMode.Toggle);
            Assert.Equal(new ILayer[] { a }, selection.SelectedLayers);
            Assert.Same(a, selection.CurrentLayer);

            selection.Select(b);
            selection.Select(new LayerGroup());      // not in the project: ignored
            Assert.Equal(new ILayer[] { b }, selection.SelectedLayers);
            // CurrentLayer read through ISelectionService is mapped back with ToProjectLayer,
            // which must give the very instance b.
            Assert.Same(b, ((ISelectionService)selection).CurrentLayer.ToProjectLayer());
            // Only lower bounds are asserted, so the exact number of notifications per call is not
            // fixed.
            Assert.True(selectionEvents >= 5);
            Assert.True(currentEvents >= 4);
        }

        [Fact]
        public void LayersAreMovedAndDeletedThroughTheirAdapters()
        {
            var projects = new Rendario.Applications.Perseus.App.ProjectManager(null, null);
            var manager = new LayersManagerService(projects, null, null);
            var project = new PerseusProject("p", "", null);
            LayerGroup a = new LayerGroup { DisplayName = "A" }, b = new LayerGroup { DisplayName = "B" };
            LayerGroup x = new LayerGroup { DisplayName = "x" }, y = new LayerGroup { DisplayName = "y" }, z = new LayerGroup { DisplayName = "z" };
            project.LayerGroups.Add(a);
            project.LayerGroups.Add(b);
            projects.SetCurrentProject(project);
            var added = new List<string>();
            // x, y and z are added after the handler is attached, and the last assertion expects
            // LayerAdded to report each of them in the order they were added.
            manager.LayerAdded += (s, e) => added.Add(e.Layer.DisplayName);
            a.Layers.Add(x);
            a.Layers.Add(y);
            a.Layers.Add(z);

            // MoveLayer takes adapters, not the layers themselves; index 0 puts z first in a,
            // turning { x, y, z } into { z, x, y }.
            manager.MoveLayer(z.CreateAdapter(), a.CreateAdapter(), 0);
            Assert.Equal(new ILayer[] { z, x, y }, a.Layers);
            // With a null index, x is moved into the empty group b, which then holds only x.
            manager.MoveLayer(x.CreateAdapter(), b.CreateAdapter(), null);
            Assert.Equal(new ILayer[] { x }, b.Layers);
            // Moving a group into itself is refused with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => manager.MoveLayer(b.CreateAdapter(), b.CreateAdapter(), 0));
            // y is made current before a, which contains it, is deleted; the deletion must clear
            // CurrentLayer to null.
            project.CurrentLayer = y;
            manager.DeleteLayer(a.CreateAdapter());
            Assert.Equal(new[] { b }, project.LayerGroups);
            Assert.Null(project.CurrentLayer);
            Assert.Equal(new[] { "x", "y", "z" }, added);
        }

        /// <summary>
        /// A minimal IJobTask whose only behaviour is raising StateChanged whenever State is set;
        /// the other events are never raised.
        /// </summary>
        private sealed class LayerTask : Rendario.Applications.Perseus.Base.Interfaces.IJobTask
        {
            private Rendario.Applications.Perseus.Base.Interfaces.JobState state;
            public string DisplayName => "task";
            public double? Progress => null;
            public string CurrentActivityDescription => null;
            public TimeSpan? TimeRemaining => null;
            public Rendario.Applications.Perseus.Base.Interfaces.JobState State
            {
                get { return state; }
                // Every assignment raises StateChanged, even one that sets the same value.
                set { state = value; StateChanged?.Invoke(this, EventArgs.Empty); }
            }
            public event EventHandler DisplayNameChanged, ProgressChanged, StateChanged, CurrentActivityDescriptionChanged, TimeRemainingChanged;
        }

        [Fact]
        public void ALayersBackgroundTasksAreListedAndTheirRunningStateReported()
        {
            var service = new JobTaskService();
            var layer = new LayerGroup();
            var task = new LayerTask();
            var running = new List<bool>();
            // Only events for this layer's Guid are recorded, so each entry is that layer's
            // TasksRunning flag at the moment of the event.
            service.JobTaskStateChanged += (s, e) => { if (e.LayerGuid == layer.Guid) running.Add(e.TasksRunning); };

            // The four expected values match the four steps that follow: adding the task gives
            // false, Running true, Completed false, and RemoveTask false.
            service.AddTask(layer.Guid, task);
            Assert.Same(task, Assert.Single(service.GetBackgroundLayerTasks(layer)));
            // A layer without tasks and a null layer both give an empty list.
            Assert.Empty(service.GetBackgroundLayerTasks(new LayerGroup()));
            Assert.Empty(service.GetBackgroundLayerTasks(null));
            task.State = Rendario.Applications.Perseus.Base.Interfaces.JobState.Running;
            task.State = Rendario.Applications.Perseus.Base.Interfaces.JobState.Completed;
            service.RemoveTask(task);

            Assert.Empty(service.GetBackgroundLayerTasks(layer));
            Assert.Equal(new[] { false, true, false, false }, running);
        }

        /// <summary>
        /// A tile-layer job that carries the Guid of its layer; Run finishes at once by setting
        /// State to Completed and raising StateChanged, and Stop does nothing.
        /// </summary>
        private sealed class LayerJob : Rendario.Applications.Perseus.Base.Interfaces.ITileLayerJob, Rendario.Applications.Perseus.Base.Interfaces.IJobTask
        {
            public LayerJob(Guid tileLayerGuid) { TileLayerGuid = tileLayerGuid; }
            public Guid TileLayerGuid { get; }
            public Guid Guid { get; } = Guid.NewGuid();
            public string DisplayName => "job";
            public Rendario.Applications.Perseus.Base.Interfaces.JobState State { get; private set; }
            public double Progress => 0;
            /// <summary>
            /// IJobTask's Progress is a double?, so it is implemented explicitly next to the public
            /// double Progress.
            /// </summary>
            double? Rendario.Applications.Perseus.Base.Interfaces.IJobTask.Progress => 0;
            public string CurrentActivityDescription => "";
            public TimeSpan? TimeRemaining => null;
            public event EventHandler ProgressChanged, CurrentActivityDescriptionChanged, StateChanged, DisplayNameChanged, TimeRemainingChanged;
            public event EventHandler<Rendario.Applications.Perseus.Base.Interfaces.WarningEventArgs> Warning;
            public void Run() { State = Rendario.Applications.Perseus.Base.Interfaces.JobState.Completed; StateChanged?.Invoke(this, EventArgs.Empty); }
            public void Stop() { }
        }

        [Fact]
        public void AQueuedTileLayerJobIsItsLayersTaskUntilItLeavesTheDirector()
        {
            var director = new Rendario.Applications.Perseus.App.JobDirector();
            // The service is built over the director, so a job queued there is listed as a task of
            // the layer whose Guid it carries, with no AddTask call.
            var service = new JobTaskService(director);
            var layer = new LayerGroup();
            var job = new LayerJob(layer.Guid);

            director.QueueJob(job);
            Assert.Same(job, Assert.Single(service.GetBackgroundLayerTasks(layer)));
            director.Start();
            // Polls up to 100 times, 50 ms apart (about five seconds), until the director is Idle
            // and the layer has no tasks; it stops early as soon as both hold.
            for (int i = 0; i < 100 && (director.State != Rendario.Applications.Perseus.Base.Interfaces.JobState.Idle || service.GetBackgroundLayerTasks(layer).Count > 0); i++)
                System.Threading.Thread.Sleep(50);
            Assert.Empty(service.GetBackgroundLayerTasks(layer));
        }

        [Fact]
        public void DispatchedWorkRunsOnTheCreatingThreadsDispatcher()
        {
            int ranOn = -1;
            Exception error = null;
            // The service is created on a new thread, and the assertions compare the thread id
            // recorded by the work with that thread's id.
            var thread = new System.Threading.Thread(() =>
            {
                try
                {
                    var service = new DispatcherService();
                    // The work records its thread id and then shuts the dispatcher down; without
                    // InvokeShutdown, Dispatcher.Run would not return and Join would time out.
                    service.BeginInvoke(() =>
                    {
                        ranOn = System.Threading.Thread.CurrentThread.ManagedThreadId;
                        System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown();
                    });
                    // Dispatcher.Run processes this thread's queue, which is where the BeginInvoke
                    // work runs.
                    System.Windows.Threading.Dispatcher.Run();
                }
                catch (Exception ex)
                {
                    // An exception on the worker thread would not fail the test by itself, so it
                    // is stored and asserted null after Join.
                    error = ex;
                }
            });
            thread.Start();
            // Join waits at most five seconds, so a dispatcher that never shuts down fails the
            // test instead of hanging it.
            Assert.True(thread.Join(5000));
            Assert.Null(error);
            Assert.Equal(thread.ManagedThreadId, ranOn);
        }

        [Fact]
        public void DeletingALayerDeletesItsFilesAndSavesTheProject()
        {
            // This ProjectManager gets a PerseusConfigurationManager, and the project sits under
            // appData, so the test deletes real files and reads the project back from disk.
            var projects = new Rendario.Applications.Perseus.App.ProjectManager(new Rendario.Applications.Perseus.App.PerseusConfigurationManager(), null);
            var manager = new LayersManagerService(projects, null, null);
            var project = new PerseusProject("p", "", System.IO.Path.Combine(appData, "p"));
            LayerGroup group = new LayerGroup { DisplayName = "A" }, inner = new LayerGroup { DisplayName = "inner" };
            group.Layers.Add(inner);
            project.LayerGroups.Add(group);
            projects.SetCurrentProject(project);
            // The folder belongs to inner, the nested layer, so deleting the outer group must also
            // remove its children's files.
            string innerFolder = PerseusProject.GetLayerDataFolder(project.FileSystemLocation, inner.Guid);
            System.IO.Directory.CreateDirectory(innerFolder);
            System.IO.File.WriteAllText(System.IO.Path.Combine(innerFolder, "tile.raw"), "x");

            manager.DeleteLayer(group.CreateAdapter());

            Assert.False(System.IO.Directory.Exists(innerFolder));
            // Reading the project back from its location shows that the deletion was saved, not
            // only applied in memory.
            Assert.Empty(projects.ReadProject(project.FileSystemLocation, true).LayerGroups);
        }

        [Fact]
        public void SystemLockHoldsUntilTheLastHolderUnlocks()
        {
            var locks = new SystemLockService();
            int changes = 0;
            locks.IsLockedChanged += (s, e) => changes++;
            object a = new object(), b = new object();

            // Unlocking a leaves the lock held by b; only the last Unlock releases it, and changes
            // is 2 because the state changes once on the first Lock and once on the last Unlock.
            locks.Lock(a);
            locks.Lock(b);
            locks.Unlock(a);
            Assert.True(locks.IsLocked);
            locks.Unlock(b);
            Assert.False(locks.IsLocked);
            Assert.Equal(2, changes);
        }

        [Fact]
        public void ALayerLockBlocksOnlyWhatItsHoldersBlock()
        {
            var locks = new LayerLockService();
            var layer = Guid.NewGuid();
            var seen = new List<bool>();
            // The handler is attached to the lock returned for this Guid and still sees later
            // changes, so indexing with the same Guid must keep giving that same lock.
            locks[layer].IsLockedChanged += (s, e) => seen.Add(e.IsLocked);
            int serviceEvents = 0;
            locks.LockChanged += (s, e) => serviceEvents++;
            object acquisition = new object(), stitching = new object();

            Assert.False(locks[layer].IsLocked);
            // Each holder blocks its own permission, Remove for acquisition and Move for
            // stitching, so IsLockedFor answers per permission and EditLayerName stays free.
            locks[layer].Lock(acquisition, Rendario.Applications.Perseus.Base.Interfaces.LayerPermission.Remove);
            locks[layer].Lock(stitching, Rendario.Applications.Perseus.Base.Interfaces.LayerPermission.Move);
            Assert.True(locks[layer].IsLockedFor(Rendario.Applications.Perseus.Base.Interfaces.LayerPermission.Remove));
            Assert.False(locks[layer].IsLockedFor(Rendario.Applications.Perseus.Base.Interfaces.LayerPermission.EditLayerName));
            // Once acquisition unlocks, Remove is free even though stitching still holds the
            // layer.
            locks[layer].Unlock(acquisition);
            Assert.False(locks[layer].IsLockedFor(Rendario.Applications.Perseus.Base.Interfaces.LayerPermission.Remove));
            locks[layer].Unlock(stitching);

            // An unused Guid gives an unlocked lock.
            Assert.False(locks[Guid.NewGuid()].IsLocked);
            // One event for each Lock and Unlock call: true, true, true while any holder remains,
            // false after the last Unlock; the service's LockChanged fires for all four.
            Assert.Equal(new[] { true, true, true, false }, seen);
            Assert.Equal(4, serviceEvents);
        }

        [Fact]
        public void ConversionsKeepValuesAndMissingAxes()
        {
            // X is given in micrometres, Y in metres, Z is left out and R is in degrees, so both
            // unit conversion and a missing axis are tested.
            var position = new Position(Length.FromMicrometers(1500), Length.FromMeters(-0.002), null, Angle.FromDegrees(90));

            var sal = position.ToSalPosition();
            // 1500 µm converts to 0.0015 m, compared to twelve decimal places.
            Assert.Equal(0.0015, sal.X.Value, 12);
            // The missing Z stays null rather than becoming zero, and HasR reports that the
            // rotation is present.
            Assert.Null(sal.Z);
            Assert.True(sal.HasR);
            var back = sal.ToBase();
            Assert.Equal(-0.002, back.Y.Value.Meters, 12);
            Assert.Null(back.Z);
            Assert.Equal(90, back.R.Value.Degrees, 9);

            var rendarioLength = Length.FromMeters(0.25).ToRendarioType();
            Assert.Equal(0.25, rendarioLength.ToBase().Meters, 12);
            Assert.Equal(45, new Rendario.Types.Angle(45, Rendario.Types.AngleUnit.Degrees).ToBase().Degrees, 9);
            // ToQuantity gives the angle in radians, so 180 degrees becomes π.
            Assert.Equal(Math.PI, Angle.FromDegrees(180).ToQuantity().Value, 12);
        }

        [Fact]
        public void AFieldOfViewIsBuiltFromPointsAndCorners()
        {
            // Points (0, 0) and (2, 1) in metres give an X of 1 and a Top of 1.
            var fov = FovRectangle.FromPointMeters(new System.Windows.Point(0, 0), new System.Windows.Point(2, 1));
            Assert.Equal(1, fov.X.Meters);
            Assert.Equal(1, fov.Top.Meters);
            // Inflating by 2 m horizontally moves Left from 0 to -1, one metre on each side.
            fov.Inflate(Length.FromMeters(2), Length.FromMeters(1));
            Assert.Equal(-1, fov.Left.Meters);

            var fromTopLeft = FovRectangle.FromTopLeft(new Rendario.Types.PointLength(0, 0, Rendario.Types.LinearUnit.Meters), new Rendario.Types.SizeLength(2, 2, Rendario.Types.LinearUnit.Meters));
            // Top-left (0, 0) and size 2 x 2 give a Y of -1.
            Assert.Equal(-1, fromTopLeft.Y.Meters);
            // The inflated rectangle and the one built from its top-left corner overlap, so
            // IntersectsWith is true.
            Assert.True(fov.IntersectsWith(fromTopLeft));
        }
    }
}
