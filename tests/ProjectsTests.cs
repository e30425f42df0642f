/*
 * Drives the application's view models against a started application: the project history and its
 * new, open, delete and import paths, project properties, layer export, save-selection options,
 * job control and per-layer job tasks. The constructor hooks the static ViewModelBase events:
 * message prompts are recorded in messages and answered through the replaceable answer function,
 * and synchronization requests go to RunInline. Background loads, deletes and exports are awaited
 * through manager events, ManualResetEventSlim or Until polling. Dispose unhooks the static events
 * before quitting, so that no handler of this instance stays attached for the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.ViewModels;
using Xunit;
using ILayer = Rendario.Applications.Perseus.Project.ILayer;
using ImageFormat = Rendario.Applications.Perseus.Project.ImageFormat;
using ShowMessageResult = Rendario.Applications.Perseus.ViewModels.ShowMessageResult;
using PluginResult = Rendario.Applications.Perseus.Plugin.Interfaces.Services.ShowMessageResult;

namespace Perseus.Tests
{
    /// <summary>Projects, layer export, save-selection options and the job queue, through their view models.</summary>
    public class ProjectsTests : AppDataFixture
    {
        /// <summary>
        /// Created by Start and shut down by Quit in Dispose; its ProjectManager and
        /// ConfigurationManager are shared by every step of a test.
        /// </summary>
        private readonly PerseusApplication app;
        private readonly string dataFolder;
        // Messages asked through ViewModelBase, and the answer the "user" gives (the handler's default when null).
        private readonly List<ShowMessageEventArgs> messages = new List<ShowMessageEventArgs>();
        /// <summary>
        /// Replaced within a test to answer only the caption under test. Any other prompt gets null
        /// and keeps its default.
        /// </summary>
        private Func<ShowMessageEventArgs, ShowMessageResult?> answer = e => null;
        private readonly EventHandler<ShowMessageEventArgs> messageHandler;

        public ProjectsTests()
        {
            app = Start();
            dataFolder = app.ProjectManager.ProjectDataFolder;
            messageHandler = (s, e) =>
            {
                // Prompts can arrive from background loads while Asked or Until read the list, so
                // every access takes the same lock.
                lock (messages)
                    messages.Add(e);
                e.Result = answer(e) ?? e.Result;
            };
            // These events are static, so they reach every view model in the process. Each must be
            // removed in Dispose.
            ViewModelBase.SynchronizeRequested += RunInline;
            ViewModelBase.MessagePrompted += messageHandler;
        }

        public override void Dispose()
        {
            ViewModelBase.SynchronizeRequested -= RunInline;
            ViewModelBase.MessagePrompted -= messageHandler;
            app.Quit();
            base.Dispose();
        }

        /// <summary>
        /// The live list from the settings: removing an entry here takes the project out of the
        /// history the views show.
        /// </summary>
        private IList<ProjectInfo> History => app.ConfigurationManager.GetSettings<IProjectHistory>().Projects;

        /// <summary>
        /// A fresh view each time, so that it lists the history as it stands at that moment.
        /// </summary>
        private ProjectHistoryViewModel NewHistoryView() => new ProjectHistoryViewModel(app, app.ConfigurationManager, app.ProjectManager);

        private bool Asked(string caption)
        {
            lock (messages)
                return messages.Any(m => m.Caption == caption);
        }

        /// <summary>A project written in <paramref name="folder"/> that the history does not list.</summary>
        private PerseusProject Unlisted(string name, string folder)
        {
            var project = app.ProjectManager.NewProject(name, "", folder, false);
            History.Remove(History.Single(p => p.Guid == project.Guid));
            return project;
        }

        /// <summary>Runs <paramref name="start"/> and waits for the background load it begins; its error, if any.</summary>
        private Exception Loaded(Action start)
        {
            // The finish handler is attached before start runs, so a load that ends quickly is not
            // missed. error stays null when the load succeeds.
            Exception error = null;
            var done = new ManualResetEventSlim();
            EventHandler<ProjectLoadInBackgroundFinishedEventArgs> finished = (s, e) => { error = e.Exception; done.Set(); };
            app.ProjectManager.ProjectLoadInBackgroundFinished += finished;
            try
            {
                start();
                // A 20-second limit turns a load that never finishes into a failed assertion
                // instead of a hung test.
                Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
            }
            finally
            {
                app.ProjectManager.ProjectLoadInBackgroundFinished -= finished;
            }
            return error;
        }

        /// <summary>
        /// Polls up to 400 times at 50 ms, about 20 seconds, then asserts once more so that a
        /// condition never met fails the test.
        /// </summary>
        private static void Until(Func<bool> condition)
        {
            for (int i = 0; i < 400 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public void ANewProjectNameIsCheckedThenTheProjectIsOpenedWithItsFirstSelectableGroupSelected()
        {
            var holder = HolderManager.GetHolderManager().AvailableHolders.Values.First(h => h.HasFiducials);
            app.ConfigurationManager.GetSettings<IProjectSettings>().DefaultHolderTypeGuid = holder.Guid;
            app.ProjectManager.NewProject("Taken", "", Path.Combine(appData, "elsewhere"), false);
            Directory.CreateDirectory(Path.Combine(dataFolder, "Occupied"));
            var view = NewHistoryView();
            // The licence grants no project creation, so the view keeps the command hidden.
            Assert.False(view.ShowNewProjectVisisble);
            // Sets the name and returns the view's validation text for it, or null when the
            // new-project command is enabled.
            Func<string, string> check = name => { view.NewProjectName = name; return view.NewProjectEnabled ? null : view["NewProjectName"]; };

            // Each check sets a name that fails a different rule. The last one, " Fresh ", passes
            // and is later shown trimmed to "Fresh".
            Assert.Contains("must not contain", check("a/b"));
            // "Taken" is listed in the history, though it lives in another folder, so the name
            // itself is rejected.
            Assert.Equal("Project Name must be unique", check("Taken"));
            // "Occupied" is not a project name, but a folder of that name already exists in the
            // data folder.
            Assert.Equal("Project Path is used by some other project", check("Occupied"));
            Assert.Null(check(" Fresh "));
            view.NewProjectDescription = "first";
            view.NewProject();

            var project = app.ProjectManager.CurrentProject;
            Assert.Equal("Fresh", project.DisplayName);
            // Read from disk, to show the description was written into the new project's file and
            // not only held in memory.
            Assert.Equal("first", app.ProjectManager.ReadProject(Path.Combine(dataFolder, "Fresh"), true).Description);
            // The holder group comes first and is no selection target: the layer group after it is selected.
            Assert.IsType<HolderLayer>(project.LayerGroups[0]);
            Assert.Same(project.LayerGroups[1], app.ServiceContainer.GetService<ISelectionServiceHandler>().CurrentLayer);
            Assert.Equal(project.Guid, History[0].Guid);
            // After a successful creation the name field is cleared for the next entry.
            Assert.Equal(string.Empty, view.NewProjectName);

            // A name whose folder is taken after the check is refused by the manager, and the error shown.
            view.NewProjectName = "Late";
            // The folder appears after the name was accepted, so the view's check passes and the
            // refusal has to come from the manager.
            Directory.CreateDirectory(Path.Combine(dataFolder, "Late"));
            view.NewProject();
            Assert.True(Asked("Error creating new project"));
            // The failed creation leaves the previously opened project current.
            Assert.Same(project, app.ProjectManager.CurrentProject);
        }

        [Fact]
        public void AProjectIsOpenedFromTheHistoryAndAFailedOpeningIsShown()
        {
            var listed = app.ProjectManager.NewProject("Listed", "", dataFolder, false);
            var view = NewHistoryView();
            view.SelectedProject = view.Projects.Single(p => p.Guid == listed.Guid);
            Assert.True(view.CanDeleteProject);

            // Opening from the history loads in the background; Loaded waits for it and expects no
            // exception.
            Assert.Null(Loaded(view.OpenProject));
            Assert.Equal(listed.Guid, app.ProjectManager.CurrentProject.Guid);
            Assert.Equal(listed.FileSystemLocation, app.ProjectManager.CurrentProject.FileSystemLocation);

            // Removing the project's folder makes the next open fail, and Loaded returns the
            // load's exception.
            Directory.Delete(listed.FileSystemLocation, true);
            Assert.NotNull(Loaded(view.OpenProject));
            // The failure is shown once, not once per handler of the load's end.
            Until(() => Asked("Error Opening Project"));
            // A short pause lets any duplicate prompt arrive before the count is checked.
            Thread.Sleep(200);
            lock (messages)
                Assert.Single(messages, m => m.Caption == "Error Opening Project");
        }

        [Fact]
        public void DeletingRemovesTheDataAndTheEntryOrTheEntryOnly()
        {
            var first = app.ProjectManager.NewProject("First", "", dataFolder, false);
            var second = app.ProjectManager.NewProject("Second", "", dataFolder, false);
            var view = NewHistoryView();
            var deleted = new ManualResetEventSlim();
            // Deletion of the data runs in the background, and this event marks its end.
            app.ProjectManager.ProjectDeleteInBackgroundFinished += (s, e) => deleted.Set();

            // "Yes" to the "Remove Project" prompt deletes the project's folder as well as its
            // history entry.
            answer = e => e.Caption == "Remove Project" ? ShowMessageResult.Yes : (ShowMessageResult?)null;
            view.SelectedProject = view.Projects.Single(p => p.Guid == first.Guid);
            view.DeleteProjectCommand.Execute(null);
            Assert.True(deleted.Wait(TimeSpan.FromSeconds(20)));
            Assert.False(Directory.Exists(first.FileSystemLocation));

            // "No" removes only the history entry and keeps the project file on disk.
            answer = e => e.Caption == "Remove Project" ? ShowMessageResult.No : (ShowMessageResult?)null;
            view.SelectedProject = view.Projects.Single(p => p.Guid == second.Guid);
            view.DeleteProjectCommand.Execute(null);
            Assert.True(File.Exists(Path.Combine(second.FileSystemLocation, "MapsProject.xml")));
            // Both entries are gone by now: the first with its data, the second without.
            Assert.Empty(History);
        }

        [Fact]
        public void AnImportedFolderGivesItsNameAndIsOpenedUnderTheNameChosen()
        {
            var source = Unlisted("Field trip", Path.Combine(appData, "stick"));
            var view = NewHistoryView();
            int pulses = 0;
            // Counts rises of ClosingSignal to true. Exactly one is expected, for the one
            // successful import.
            view.PropertyChanged += (s, e) => { if (e.PropertyName == "ClosingSignal" && view.ClosingSignal) Interlocked.Increment(ref pulses); };

            string broken = Path.Combine(appData, "broken", "MapsProject.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(broken));
            // An unfinished root element, so the first pick cannot be parsed as a project.
            File.WriteAllText(broken, "<PerseusProject");
            // The broken file is picked first and the valid project second. Only the second sets
            // the name and the default import folder.
            foreach (string picked in new[] { broken, Path.Combine(source.FileSystemLocation, "MapsProject.xml") })
            {
                WithHandler<OpenFilePromptEventArgs>(h => ViewModelBase.OpenFilePrompted += h, h => ViewModelBase.OpenFilePrompted -= h,
                    (s, e) => { e.Result = PromptResult.Ok; e.SelectedFilename = picked; }, view.BrowseImportProjectDataFolder);
            }
            // Only the broken pick is expected to raise an error prompt.
            Assert.Equal("Project format not supported.", messages.Single(m => m.Caption == "Error Importing").Message);
            Assert.Equal("Field trip", view.NewProjectName);
            // A new configuration manager reads the stored settings, which shows the import folder
            // was persisted and not only changed in memory.
            Assert.Equal(source.FileSystemLocation, new PerseusConfigurationManager().GetSettings<IProjectSettings>().DefaultImportProjectFolder);
            view.NewProjectName = "Field trip 2";
            // Input stays off until the background import has ended.
            bool? acceptsInputDuringImport = null;
            var returned = new ManualResetEventSlim();
            // The handler holds up the load until ImportProject has returned, so it samples
            // AcceptsInput after the view has handed the work to the background.
            app.ProjectManager.ProjectLoadBegin += (s, e) => { returned.Wait(TimeSpan.FromSeconds(20)); acceptsInputDuringImport = view.AcceptsInput; };
            view.ImportProject();
            returned.Set();

            Until(() => pulses == 1);
            Assert.False(acceptsInputDuringImport);
            Assert.True(view.AcceptsInput);
            Assert.Equal(source.Guid, app.ProjectManager.CurrentProject.Guid);
            // The chosen name is written into the imported project's file, and the history points
            // at the folder the project came from.
            Assert.Equal("Field trip 2", app.ProjectManager.ReadProjectName(source.FileSystemLocation));
            Assert.Equal(source.FileSystemLocation, History.Single().FileSystemLocation);
        }

        [Fact]
        public void ADuplicateImportIsAnsweredThroughTheDuplicateProjectPrompt()
        {
            var listed = app.ProjectManager.NewProject("Listed", "", dataFolder, false);
            string moved = Path.Combine(appData, "moved", "Listed");
            Directory.CreateDirectory(moved);
            File.Copy(Path.Combine(listed.FileSystemLocation, "MapsProject.xml"), Path.Combine(moved, "MapsProject.xml"));
            var view = NewHistoryView();
            var asked = new List<bool>();
            Action<DuplicateProjectViewModel> choose = null;
            // Records whether each prompt came from the same location, builds the dialog's view
            // model, and applies the choice set for that step.
            EventHandler<DuplicateProjectEventArgs> prompt = (s, e) =>
            {
                asked.Add(e.FromSameLocation);
                var dialog = new DuplicateProjectViewModel(e.FromSameLocation);
                choose?.Invoke(dialog);
                e.Solution = dialog.Solution;
            };

            WithHandler(h => ViewModelBase.DuplicateProjectPrompt += h, h => ViewModelBase.DuplicateProjectPrompt -= h, prompt, () =>
            {
                // The same folder again: the dialog's default does nothing.
                view.ImportProjectFolder = listed.FileSystemLocation;
                view.ImportProject();
                // The dialog's default is to do nothing, so no project is opened.
                Assert.Null(app.ProjectManager.CurrentProject);

                // Choosing an option unchecks the previous one of the radio group, which writes false to its flag.
                choose = d => { d.LoadNormally = true; d.DoNothing = false; };
                // LoadNormally is set and DoNothing cleared, as a radio group does, so the listed
                // project is opened.
                Assert.Null(Loaded(() => view.ImportProject()));
                Assert.Equal(listed.Guid, app.ProjectManager.CurrentProject.Guid);
                // Chosen from a new-project or import attempt, the same folder opens without asking.
                Assert.Null(Loaded(() => view.ImportProject(true)));

                // A copy elsewhere: the history entry is moved to it.
                choose = d => { Assert.Contains(DuplicateProjectSolution.UpdateHistory, d.AvailableSolutions); d.UpdateHistory = true; };
                view.ImportProjectFolder = moved;
                // A copy in another folder is prompted with FromSameLocation false, and choosing
                // UpdateHistory opens it there.
                Assert.Null(Loaded(() => view.ImportProject()));
            });

            // Two prompts from the listed project's own folder, then one from the moved copy.
            Assert.Equal(new[] { true, true, false }, asked);
            Assert.Equal(moved, History.Single().FileSystemLocation);
            Assert.Equal(moved, app.ProjectManager.CurrentProject.FileSystemLocation);
        }

        [Fact]
        public void AnOlderProjectIsImportedOnlyOnceItsConversionIsConfirmed()
        {
            var old = Unlisted("Old", Path.Combine(appData, "archive"));
            string file = Path.Combine(old.FileSystemLocation, "MapsProject.xml");
            var xml = XDocument.Load(file);
            // An older format version in the root attribute makes the import ask for conversion
            // first.
            xml.Root.Attribute("Version").Value = "2.0.5";
            xml.Save(file);
            var view = NewHistoryView();
            view.ImportProjectFolder = old.FileSystemLocation;
            view.NewProjectName = "Old";

            answer = e => e.Caption == "Project conversion" ? ShowMessageResult.No : (ShowMessageResult?)null;
            view.ImportProject();
            // The refused conversion is the only prompt so far, and its text names the older
            // format.
            Assert.Contains("Maps 2.0", messages.Single().Message);
            Assert.Null(app.ProjectManager.CurrentProject);

            answer = e => e.Caption == "Project conversion" ? ShowMessageResult.Yes : (ShowMessageResult?)null;
            Assert.Null(Loaded(() => view.ImportProject()));
            Assert.Equal(old.Guid, app.ProjectManager.CurrentProject.Guid);
            // After a confirmed conversion, the file on disk carries the current format version.
            Assert.Equal(PerseusProject.CurrentVersion, app.ProjectManager.ReadProjectVersion(old.FileSystemLocation));

            // A folder without a project data file is refused.
            view.ImportProjectFolder = appData;
            view.ImportProject();
            // The project data file cannot be found there. The caption is matched exactly as
            // written, "Error importing".
            Assert.Contains("not found", messages.Last(m => m.Caption == "Error importing").Message);
        }

        [Fact]
        public void PropertiesAreKeptLocallyUntilAppliedThenSavedWithTheProjectAndItsContentIsCounted()
        {
            var project = app.ProjectManager.NewProject("Props", "old", dataFolder, true);
            var tiles = new TileLayer("Grid", 3, 1);
            tiles.Tiles[0, 0].Acquired = tiles.Tiles[2, 0].Acquired = true;
            project.LayerGroups[0].Layers.Add(tiles);
            project.LayerGroups[0].Layers.Add(new LayerGroup { DisplayName = "Inner" });
            ((LayerGroup)project.LayerGroups[0].Layers[1]).Layers.Add(new ImageLayer("Photo", "photo.png"));
            var properties = new ProjectPropertiesViewModel(app);
            // Expected counts: the ImageLayer inside the nested group is 1 image, and the two
            // acquired tiles of the 3×1 grid are 2 tiles.
            var counts = properties.ProjectTotalImages;
            Assert.Equal(1, counts.ImageCount);
            Assert.Equal(2, counts.TileCount);

            var holder = properties.AligningHolderTypeList.First();
            Assert.Contains(HolderDefinition.GetEmptyHolderDefinition(), properties.HolderTypeList);
            Assert.All(properties.AligningHolderTypeList, h => Assert.True(h.HasFiducials));
            // Choosing among all holders is a licensed option.
            Assert.False(properties.HolderSelectionEnabled);
            // Apply is disabled until a property differs from the project's current values.
            Assert.False(properties.ApplyCommand.CanExecute(null));
            properties.ProjectDescription = "new";
            properties.SelectedHolderType = holder;
            // Edits stay in the view model until they are applied; the project still has the old
            // description.
            Assert.Equal("old", project.Description);
            Assert.True(properties.ApplyCommand.CanExecute(null));
            properties.ApplyCommand.Execute(null);
            Assert.False(properties.ApplyCommand.CanExecute(null));
            // Applying changes the project in memory, and SaveProject writes it so the read-back
            // shows the new values.
            app.ProjectManager.SaveProject(false);
            var read = app.ProjectManager.ReadProject(project.FileSystemLocation, true);
            Assert.Equal("new", read.Description);
            Assert.Same(holder, read.HolderDefinition);

            // Replacing a holder asks first; a refusal keeps the project's holder.
            answer = e => e.Caption == "Holder change" ? ShowMessageResult.Cancel : (ShowMessageResult?)null;
            // Moving to the empty holder raises a "Holder change" prompt, which is answered with
            // Cancel.
            properties.SelectedHolderType = HolderDefinition.GetEmptyHolderDefinition();
            properties.OkCommand.Execute(null);
            // On a refusal the selection goes back to the project's holder.
            Assert.Same(holder, properties.SelectedHolderType);
            Assert.Same(holder, project.HolderDefinition);

            File.WriteAllBytes(Path.Combine(project.FileSystemLocation, "notes.bin"), new byte[5000]);
            // The expected usage is the sum of every file size under the project folder, including
            // the 5000-byte file added just before.
            long expected = Directory.GetFiles(project.FileSystemLocation, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
            Assert.True(expected > 5000);
            // Usage reads 0 at first and is filled in later, so Until polls for the final total.
            Assert.Equal(0, properties.ProjectSpaceUsage);
            Until(() => properties.ProjectSpaceUsage == expected);
        }

        /// <summary>A tile layer of the current project with two acquired tile files of 1000 bytes.</summary>
        private TileLayer TilesWithFiles(PerseusProject project)
        {
            var tiles = new TileLayer("Grid", 2, 1);
            project.LayerGroups[0].Layers.Add(tiles);
            Directory.CreateDirectory(tiles.GetTilesLocation(project.FileSystemLocation));
            for (int c = 0; c < 2; c++)
            {
                tiles.Tiles[c, 0].Acquired = true;
                File.WriteAllBytes(tiles.GetFullTileName(project.FileSystemLocation, tiles.Tiles[c, 0].GetImageFilename(0, 0, 0)), new byte[1000]);
            }
            return tiles;
        }

        /// <summary>The progress dialog the screen would show; it can press Cancel at the first progress.</summary>
        private sealed class ProgressDialog : Rendario.Applications.Perseus.Plugin.Interfaces.Services.IProgressDialog
        {
            /// <summary>
            /// Taken from the progress prompt's arguments. Calling it is how this dialog presses
            /// Cancel.
            /// </summary>
            public EventHandler CancelHandler;
            public bool CancelAtFirstProgress;
            public readonly List<string> Texts = new List<string>();
            public double Progress;
            public readonly ManualResetEventSlim Closed = new ManualResetEventSlim();

            public void UpdateProgress(double percentage)
            {
                Progress = percentage;
                // While the flag is set, every progress report, starting with the first, cancels
                // the running operation.
                if (CancelAtFirstProgress)
                    CancelHandler(this, EventArgs.Empty);
            }

            public void UpdateText(string text) { Texts.Add(text); }
            public void Close() { Closed.Set(); }
        }

        /// <summary>
        /// Hooks the plugin message service: each progress prompt is given this dialog, and each
        /// message prompt is recorded and answered with openTarget.
        /// </summary>
        private ProgressDialog ShowProgressDialogs(List<string> pluginMessages, PluginResult openTarget)
        {
            var dialog = new ProgressDialog();
            var handler = app.ServiceContainer.GetService<IMessageServiceHandler>();
            handler.ProgressPrompted += (s, e) => { dialog.CancelHandler = e.CancelHandler; e.ProgressHandler = dialog; };
            handler.MessagePromted += (s, e) => { lock (pluginMessages) pluginMessages.Add(e.Caption); e.Result = openTarget; };
            return dialog;
        }

        [Fact]
        public void SelectedLayersAreExportedIntoANewProjectWithProgressAndActivity()
        {
            var source = app.ProjectManager.NewProject("Source", "", dataFolder, true);
            var tiles = TilesWithFiles(source);
            var pluginMessages = new List<string>();
            var dialog = ShowProgressDialogs(pluginMessages, PluginResult.Yes);
            var export = new LayerExportViewModel(app);
            object shown = null;
            WithHandler<ShowEventArgs>(h => ViewModelBase.RequestShowProjectHistory += h, h => ViewModelBase.RequestShowProjectHistory -= h,
                (s, e) => shown = e.RequestingViewModel, () => export.ExportLayers(new List<ILayer> { tiles }));
            Assert.Same(export, shown);

            export.NewProjectName = "Target";
            export.NewProject();
            // The export runs in the background, and closing the progress dialog marks its end.
            Assert.True(dialog.Closed.Wait(TimeSpan.FromSeconds(20)));
            // Asked whether to open the target, the user says yes.
            Until(() => app.ProjectManager.CurrentProject.DisplayName == "Target");

            Assert.Equal(new[] { "Export successfull" }, pluginMessages);
            Assert.Equal(100, dialog.Progress);
            Assert.Contains("Exporting Grid", dialog.Texts);
            Assert.Equal("Exporting Grid", export.CurrentActivityDescription);
            var copy = app.ProjectManager.ReadProject(Path.Combine(dataFolder, "Target"), true).AllLayers<TileLayer>(false).Single();
            // The copied layer gets a new Guid but keeps both acquired tiles and their two files.
            Assert.NotEqual(tiles.Guid, copy.Guid);
            Assert.Equal(2, copy.CountAcquiredTiles());
            Assert.Equal(2, Directory.GetFiles(copy.GetTilesLocation(Path.Combine(dataFolder, "Target"))).Length);
            Assert.Equal(string.Empty, export.NewProjectName);
        }

        [Fact]
        public void AnExportToAListedProjectIsConfirmedAndACancelledOneLeavesItWithoutTheLayers()
        {
            var target = app.ProjectManager.NewProject("Existing", "", dataFolder, false);
            var source = app.ProjectManager.NewProject("Source", "", dataFolder, true);
            var tiles = TilesWithFiles(source);
            var before = Directory.GetFileSystemEntries(target.FileSystemLocation, "*", SearchOption.AllDirectories);
            var pluginMessages = new List<string>();
            var dialog = ShowProgressDialogs(pluginMessages, PluginResult.No);
            // Every progress report, from the first, presses Cancel on the export.
            dialog.CancelAtFirstProgress = true;
            var export = new LayerExportViewModel(app);
            WithHandler<ShowEventArgs>(h => ViewModelBase.RequestShowProjectHistory += h, h => ViewModelBase.RequestShowProjectHistory -= h,
                (s, e) => { }, () => export.ExportLayers(new List<ILayer> { tiles }));

            // The loaded project is the source: it can't be the target.
            export.SelectedProject = export.Projects.Single(p => p.Guid == source.Guid);
            export.OpenProject();
            // The only prompt so far is the refusal to export into the project the layers come
            // from.
            Assert.Contains("not possible", messages.Single().Message);

            // An existing listed target asks for confirmation under "Export layers", which is
            // answered Yes here.
            answer = e => e.Caption == "Export layers" ? ShowMessageResult.Yes : (ShowMessageResult?)null;
            export.SelectedProject = export.Projects.Single(p => p.Guid == target.Guid);
            export.OpenProject();
            Assert.True(dialog.Closed.Wait(TimeSpan.FromSeconds(20)));

            // A cancelled export is expected to raise no completion message.
            Assert.Empty(pluginMessages);
            // Progress stopped between the ends: it started, but never reached 100.
            Assert.InRange(dialog.Progress, 1, 99);
            Assert.Empty(app.ProjectManager.ReadProject(target.FileSystemLocation, true).AllLayers<TileLayer>(false));
            // The target's files and folders are expected to match the list taken before the
            // export, in the same order.
            Assert.Equal(before, Directory.GetFileSystemEntries(target.FileSystemLocation, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void SaveSelectionOptionsFollowTheFormatAndKeepPlainTiffWithinItsSizeLimit()
        {
            var options = new SaveImageSelectionViewModel
            {
                Filename = Path.Combine(appData, "shot_001.tif"),
                ImageFormat = ImageFormat.OMETiff,
                FullResolutionPixelWidth = 3000,
                TargetImagePixelWidth = 1000,
                AspectRatio = 1.0
            };
            var changed = new List<string>();
            options.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            // OME Tiff with a single channel is reported as plain "Tiff".
            Assert.Equal("Tiff", options.FileFormat);
            Assert.Empty(messages);

            // Full resolution (9 MPx) is too large for plain Tiff: declining tiled Tiff cuts the width to 4 MPx.
            answer = e => e.Caption == "Question" ? ShowMessageResult.No : (ShowMessageResult?)null;
            options.UseFullResolutionCommand.Execute(null);
            Assert.Equal(2000, options.TargetImagePixelWidth);
            Assert.Equal(new[] { "Question", "Information" }, messages.Select(m => m.Caption));
            answer = e => e.Caption == "Question" ? ShowMessageResult.Yes : (ShowMessageResult?)null;
            // Accepting tiled Tiff keeps the full 3000-pixel width and switches the format name.
            options.UseFullResolutionCommand.Execute(null);
            Assert.Equal(3000, options.TargetImagePixelWidth);
            Assert.Equal("Tiled Tiff", options.FileFormat);

            // A multichannel selection saved as OME Tiff keeps its channels separate.
            options.TargetImagePixelWidth = 1000;
            options.IsMultichannel = true;
            string filter = null;
            // FilterIndex 2 picks the second filter entry, OME Tiff, for the multichannel
            // selection.
            WithHandler<SaveFilePromptEventArgs>(h => ViewModelBase.SaveFilePrompted += h, h => ViewModelBase.SaveFilePrompted -= h,
                (s, e) => { filter = e.Filter; e.Result = PromptResult.Ok; e.FilterIndex = 2; e.SelectedFilename = Path.Combine(appData, "shot.ome.tif"); },
                () => options.SelectFileCommand.Execute(null));
            Assert.StartsWith("Tiff Image (*.tif)|*.tif|OME Tiff Image", filter);
            Assert.Equal("OME Tiff", options.FileFormat);
            Assert.True(options.SeparateChannels);
            Assert.False(options.MultichannelEnabled);
            // Selecting the file raised no prompt: the two earlier rounds brought three messages
            // in all.
            Assert.Equal(3, messages.Count);
            options.FullResolutionPixelWidth = 4000;
            Assert.Contains("FullResolutionPixelWidth", changed);
        }

        /// <summary>Reports half way, then runs until it is stopped.</summary>
        private sealed class EndlessJob : Job
        {
            public EndlessJob(string name) : base(name) { }

            /// <summary>
            /// The job never ends on its own: it loops until it is asked to stop, which keeps it
            /// running while the test inspects the queue.
            /// </summary>
            protected override void Execute()
            {
                ReportProgress(0.5, "half way");
                while (!StopRequested)
                    Thread.Sleep(10);
            }
        }

        [Fact]
        public void TheJobQueueIsStartedEditedAndStoppedThroughJobControl()
        {
            var director = new JobDirector();
            // Each queued job's DisplayName is a single letter, so order() spells the queue, for
            // example "ABC".
            var jobs = new[] { new EndlessJob("A"), new EndlessJob("B"), new EndlessJob("C") };
            foreach (var job in jobs)
                director.QueueJob(job);
            var control = new JobControlViewModel(director);
            Func<string> order = () => string.Concat(director.QueuedJobs.Select(j => j.DisplayName));
            Assert.True(control.StartEnabled);
            Assert.False(control.StopEnabled);

            // Idle: any job but the first can move forward, any but the last back.
            control.SelectedQueueItem = jobs[2];
            Assert.True(control.BringToFrontEnabled);
            Assert.False(control.SendBackEnabled);
            // The moves trace ABC → CAB (C to front) → ABC (C to back), then with B selected → BAC
            // (B forward) → ABC (B back).
            control.BringToFrontCommand.Execute(null);
            Assert.Equal("CAB", order());
            control.SendToBackCommand.Execute(null);
            control.SelectedQueueItem = jobs[1];
            control.BringForwardCommand.Execute(null);
            Assert.Equal("BAC", order());
            control.SendBackCommand.Execute(null);
            Assert.Equal("ABC", order());

            control.StartCommand.Execute(null);
            // Waits for the first job to report its halfway progress. From then on the director
            // counts as running.
            Until(() => control.CurrentActivityDescription == "half way" && control.StopEnabled);
            Assert.Same(jobs[0], control.CurrentQueueItem);
            Assert.Equal(0.5, control.Progress);
            Assert.NotNull(control.TimeRemaining);
            Assert.False(control.StartEnabled);

            // Running: the running job can be neither dequeued nor moved, through the flag or the command.
            control.SelectedQueueItem = jobs[0];
            Assert.False(control.DequeueEnabled);
            Assert.False(control.DequeueCommand.CanExecute(null));
            // C is queued and not running, so it can be dequeued or moved.
            control.SelectedQueueItem = jobs[2];
            Assert.True(control.DequeueCommand.CanExecute(null));
            Assert.True(control.BringForwardEnabled);
            control.DequeueCommand.Execute(null);
            Assert.Equal("AB", order());
            Assert.True(control.ClearQueueEnabled);
            // The running job stays: clearing leaves "A", and the clear command is then disabled.
            control.ClearQueueCommand.Execute(null);
            Assert.Equal("A", order());
            Until(() => !control.ClearQueueEnabled);

            control.StopCommand.Execute(null);
            Until(() => director.State == JobState.Idle && control.StartEnabled);
            // A stopped job ends in Stopped, and the director returns to Idle.
            Assert.Equal(JobState.Stopped, jobs[0].State);
        }

        [Fact]
        public void TheSelectedLayersQueuedAndRunningJobsAreListedAsItsTasks()
        {
            var project = app.ProjectManager.NewProject("Tasks", "", dataFolder, true);
            var source = new TileLayer("Stack", 2, 2);
            // All four tiles of the 2×2 source are acquired; the expected activity text counts 4
            // tiles.
            foreach (TileData tile in source.Tiles)
                tile.Acquired = true;
            var layer = new TileLayer("Projection", 2, 2);
            project.LayerGroups[0].Layers.Add(source);
            project.LayerGroups[0].Layers.Add(layer);
            var tasks = new JobTasksViewModel(app);
            app.ServiceContainer.GetService<ISelectionServiceHandler>().Select(layer);
            Assert.Same(layer, tasks.Layer);
            Assert.Empty(tasks.JobTaskViewModels);

            // Queued: the projection into the layer is its task, not yet running.
            var job = new MipJob(source, layer, new List<int> { 0 }, false, ProjectionTechnique.MaximumIntensityProjection);
            app.JobDirector.QueueJob(job);
            var row = tasks.JobTaskViewModels.Single();
            Assert.Same(job, row.JobTask);
            // One made while the layer is already selected shows its tasks at once.
            Assert.Same(job, new JobTasksViewModel(app).JobTaskViewModels.Single().JobTask);
            Assert.False(tasks.TasksCompleted);
            Assert.False(tasks.TasksRunning);

            // Running: the summed progress, the activity and a time remaining, as each tile is done.
            var seen = new List<Tuple<double, bool, string>>();
            // Records the combined progress, the running flag and the activity text each time the
            // row gets a time remaining.
            row.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "TimeRemaining" && row.TimeRemaining.HasValue)
                    seen.Add(Tuple.Create(tasks.TasksProgress, tasks.TasksRunning, row.CurrentActivity));
            };
            var done = new ManualResetEventSlim();
            app.JobDirector.JobCompleted += (s, e) => done.Set();
            app.JobDirector.Start();
            Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
            // After the first of the 4 tiles, progress is 1/4 = 0.25 and the row reports
            // "Projecting tile 1 of 4".
            Assert.Equal(Tuple.Create(0.25, true, "Projecting tile 1 of 4"), seen.First());

            // Completed: it leaves the director and the list.
            Assert.Equal(JobState.Completed, job.State);
            // The finished job is removed from the list, and the combined progress drops back to
            // 0.
            Assert.Empty(tasks.JobTaskViewModels);
            Assert.True(tasks.TasksCompleted);
            Assert.Equal(0, tasks.TasksProgress);
        }
    }
}
