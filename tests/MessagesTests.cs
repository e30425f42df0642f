/*
 * Checks that the message service and the small dialog view models turn their calls into the
 * static prompt events on ViewModelBase, and that answers set by event handlers flow back to the
 * caller. Those events are static and outlive each test, so every subscription goes through On,
 * which records how to remove it. Dispose then removes them all and clears the static splash
 * screen. Tests needing the message service create a fresh PerseusApplication and attach the
 * internal handler view model by reflection. The rest build view models directly or through Start
 * from the AppDataFixture base, and some read settings back through a new configuration manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.Base.Interfaces.Settings;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.ViewModels;
using Xunit;
using Services = Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Perseus.Tests
{
    /// <summary>Messages, prompts and the small windows. The view-model prompts are answered by test subscribers.</summary>
    public class MessagesTests : AppDataFixture
    {
        /// <summary>
        /// Removal actions for the static event handlers attached during a test, run in Dispose so
        /// that no handler leaks into the next test.
        /// </summary>
        private readonly List<Action> unsubscribe = new List<Action>();

        public MessagesTests()
        {
            // RunInline from the base fixture answers SynchronizeRequested for the whole test and,
            // like every other handler, is removed again in Dispose.
            On(h => ViewModelBase.SynchronizeRequested += h, h => ViewModelBase.SynchronizeRequested -= h, RunInline);
        }

        public override void Dispose()
        {
            // Handlers are removed before the base fixture is disposed. SplashScreen is static, so
            // it is cleared to keep one test's splash from receiving messages in another.
            unsubscribe.ForEach(a => a());
            ViewModelBase.SplashScreen = null;
            base.Dispose();
        }

        /// <summary>
        /// Attaches a handler and records its removal with the very same delegate instance; a fresh
        /// lambda would be a different delegate and would not detach it.
        /// </summary>
        private void On<T>(Action<EventHandler<T>> add, Action<EventHandler<T>> remove, EventHandler<T> handler)
        {
            add(handler);
            unsubscribe.Add(() => remove(handler));
        }

        /// <summary>The message service of a new application, with the screen's handler view model attached as the main window does (internal type).</summary>
        private static Services.IMessageService MessageServiceThroughHandler(out object handlerViewModel)
        {
            var app = new PerseusApplication();
            // Built by reflection because the type is internal; the object is returned so tests
            // can check that it is the sender of the prompts.
            var type = typeof(ViewModelBase).Assembly.GetType("Rendario.Applications.Perseus.ViewModels.MessageServiceHandlerViewModel");
            handlerViewModel = Activator.CreateInstance(type, (IPerseusApplication)app);
            return app.ServiceContainer.GetService<Services.IMessageService>();
        }

        [Fact]
        public void AQuestionAskedThroughTheMessageServiceGetsTheViewModelPromptsAnswer()
        {
            object handler;
            var service = MessageServiceThroughHandler(out handler);
            ShowMessageEventArgs asked = null;
            object asker = null;
            // The answer depends on ShowNotAgain: a call that offers the not-again box gets No,
            // and any other call gets Custom. NotAgain is set in both cases so the ref flag can be
            // seen flowing back.
            On<ShowMessageEventArgs>(h => ViewModelBase.MessagePrompted += h, h => ViewModelBase.MessagePrompted -= h, (s, e) =>
            {
                asker = s;
                asked = e;
                e.Result = e.ShowNotAgain ? ShowMessageResult.No : ShowMessageResult.Custom;
                e.NotAgain = true;
            });
            // Appends " 2" to the initial value, so "Tile set" comes back as "Tile set 2".
            On<Rendario.Applications.Perseus.ViewModels.StringPromptEventArgs>(h => ViewModelBase.UserInputPrompted += h, h => ViewModelBase.UserInputPrompted -= h, (s, e) =>
            {
                e.PromptResult = PromptResult.Ok;
                e.Value = e.InitialValue + " 2";
            });
            // Picks b.png in the offered folder and the second filter, so the caller can be seen
            // to receive a name and filter index other than the defaults.
            On<SaveFilePromptEventArgs>(h => ViewModelBase.SaveFilePrompted += h, h => ViewModelBase.SaveFilePrompted -= h, (s, e) =>
            {
                e.Result = PromptResult.Ok;
                e.SelectedFilename = Path.Combine(e.InitialDirectory, "b.png");
                e.FilterIndex = 2;
            });
            // Only the path is changed and the result is left untouched, which the service reports
            // as Cancel while still passing the edited path back.
            On<Rendario.Applications.Perseus.ViewModels.DirectoryPromptEventArgs>(h => ViewModelBase.DirectoryPrompted += h, h => ViewModelBase.DirectoryPrompted -= h, (s, e) => e.SelectedPath += "/sub");

            bool notAgain = false;
            // The ref overload offers the not-again box, so the handler answers No and sets the
            // flag; the service's enums are mapped onto the view-model ones seen in asked.
            var answer = service.ShowMessage("Go on?", "Question", Services.ShowMessageButtons.YesNoCancel, Services.ShowMessageImage.Question, null, ref notAgain);
            Assert.Equal(Services.ShowMessageResult.No, answer);
            Assert.True(notAgain);
            Assert.Same(handler, asker);
            Assert.Equal(ShowMessageButtons.YesNoCancel, asked.Buttons);
            Assert.Equal(ShowMessageImage.Question, asked.Image);
            // Without the ref argument no not-again box is offered, so the handler answers Custom.
            Assert.Equal(Services.ShowMessageResult.Custom, service.ShowMessage("Done", "Info", Services.ShowMessageButtons.Custom, Services.ShowMessageImage.Warning));
            Assert.Equal(ShowMessageImage.Warning, asked.Image);
            Assert.False(asked.ShowNotAgain);

            var name = service.PromptForString("Name", "Enter a name", "Tile set");
            Assert.Equal(Services.PromptResult.Ok, name.Result);
            Assert.Equal("Tile set 2", name.Value);
            // The filter index the handler sets (2) comes back unchanged as SelectedFilterIndex.
            var file = service.PromptForSaveFile("Save", "/tmp", "a.tif", "TIFF|*.tif|PNG|*.png", ".tif", true, null);
            Assert.Equal(Services.PromptResult.Ok, file.Result);
            Assert.Equal(Path.Combine("/tmp", "b.png"), file.SelectedFilename);
            Assert.Equal(2, file.SelectedFilterIndex);
            var folder = service.PromptForDirectory("/data", "Pick");      // chosen but not confirmed
            Assert.Equal(Services.PromptResult.Cancel, folder.Result);
            Assert.Equal("/data/sub", folder.SelectedPath);
        }

        [Fact]
        public void ProgressAndWorkingDialogsAskedThroughTheServiceAreShownAndDrivenByTheCaller()
        {
            object handler;
            var service = MessageServiceThroughHandler(out handler);
            var shown = new List<ShowWorkingProgressEventArgs>();
            // Progress and working requests land in one list, so the progress dialog is shown[0]
            // and the working one shown[1].
            On<ShowWorkingProgressEventArgs>(h => ViewModelBase.RequestShowProgress += h, h => ViewModelBase.RequestShowProgress -= h, (s, e) => shown.Add(e));
            On<ShowWorkingProgressEventArgs>(h => ViewModelBase.RequestShowWorking += h, h => ViewModelBase.RequestShowWorking -= h, (s, e) => shown.Add(e));
            int cancels = 0, closes = 0;

            // With these flags the dialog is shown non-modal and cancellable; the last argument is
            // the callback that the cancel command invokes.
            var progress = service.ShowProgressDialog("Export", "starting", true, false, (s, e) => cancels++);
            var dialog = Assert.IsType<WorkingAndProgressViewModel>(progress);
            Assert.Same(dialog, shown.Single().ViewModel);
            Assert.False(shown[0].IsModal);
            Assert.True(dialog.CancelEnabled);
            // Subscribed before Close, so the CloseRequested it raises is counted.
            dialog.CloseRequested += (s, e) => closes++;
            progress.UpdateProgress(40);
            progress.UpdateText("half way");
            // Cancel invokes the caller's callback and Close then raises CloseRequested, giving
            // one cancel and one close in total.
            dialog.CancelCommand.Execute(null);
            progress.Close();
            Assert.Equal(40, dialog.Progress);
            Assert.Equal("half way", dialog.Text);
            Assert.Equal(1, cancels);
            Assert.True(dialog.Closed);
            Assert.Equal(1, closes);

            // A working dialog is modal, has no cancel and takes its first argument as the title.
            var working = (WorkingAndProgressViewModel)service.ShowWorkingDialog("Loading", "wait");
            Assert.Same(working, shown[1].ViewModel);
            Assert.True(shown[1].IsModal);
            Assert.False(working.CancelEnabled);
            Assert.Equal("Loading", working.Title);
        }

        [Fact]
        public void MessageBoxButtonsFollowTheButtonSetAndEscapeInYesNoCancelIsCancel()
        {
            // Setting Buttons rebuilds ButtonsCollection: for YesNoCancel the titles come in that
            // order, Cancel is the escape button and Yes is the default.
            var box = new MessageBoxViewModel { Buttons = ShowMessageButtons.YesNoCancel };
            Assert.Equal(new[] { "Yes", "No", "Cancel" }, box.ButtonsCollection.Select(b => b.Title));
            Assert.Equal(ShowMessageResult.Cancel, box.ButtonsCollection.Single(b => b.IsCancel).Result);
            Assert.Equal(ShowMessageResult.Yes, box.ButtonsCollection.Single(b => b.IsDefault).Result);
            // ButtonClicked looks the button up by title and stores its result and title.
            box.ButtonClicked("No");
            Assert.Equal(ShowMessageResult.No, box.Result);
            box.ButtonClicked("Later");      // no such button: the answer stands
            Assert.Equal("No", box.ResultTitle);

            // YesNo has no Cancel button, so No becomes the button marked IsCancel.
            box.Buttons = ShowMessageButtons.YesNo;
            Assert.Equal(ShowMessageResult.No, box.ButtonsCollection.Single(b => b.IsCancel).Result);
            box.Buttons = ShowMessageButtons.Custom;
            // In the Custom set, buttons are added by hand; clicking one by its title yields the
            // result given when it was added.
            box.AddCustomButton("Retry", ShowMessageResult.Custom, true, false);
            box.ButtonClicked("Retry");
            Assert.Equal(ShowMessageResult.Custom, box.Result);
            // None yields no buttons at all.
            Assert.Empty(new MessageBoxViewModel { Buttons = ShowMessageButtons.None }.ButtonsCollection);
        }

        [Fact]
        public void AMessageBoxOpensABugReportThatCarriesItsTextAndTheReportIsWritten()
        {
            BugReportViewModel report = null;
            // The bug report view model arrives as the requesting view model of
            // RequestShowBugReport.
            On<ShowEventArgs>(h => ViewModelBase.RequestShowBugReport += h, h => ViewModelBase.RequestShowBugReport -= h,
                (s, e) => report = (BugReportViewModel)e.RequestingViewModel);
            var box = new MessageBoxViewModel { Text = "Stitching failed: out of memory", Image = ShowMessageImage.Error };
            // An Error image shows the error icon at full opacity.
            Assert.Equal(1, box.ErrorIconOpacity);

            // The command copies the message text into the new report's description.
            box.GenerateBugReportCommand.Execute(null);
            Assert.Equal("Stitching failed: out of memory", report.BugDescription);
            // GenerateEnabled needs a description, a contact name and a valid email all at once;
            // each step below supplies, breaks or removes one of them.
            Assert.False(report.GenerateEnabled);
            report.ContactName = "Ann";
            Assert.False(report.GenerateEnabled);      // the email, never entered, is still required
            report.ContactEmail = "ann at example";
            // The string indexer gives the validation message of the named property.
            Assert.Equal("Email address is not valid", report["ContactEmail"]);
            Assert.False(report.GenerateEnabled);
            report.ContactEmail = "ann@example.org";
            Assert.True(report.GenerateEnabled);
            report.BugDescription = "";
            Assert.Equal("A description is required", report["BugDescription"]);
            Assert.False(report.GenerateEnabled);
            report.BugDescription = "Stitching failed";
            // A report with a description but no contact details stays disabled.
            var blank = new BugReportViewModel();
            blank.BugDescription = "The stage stops";
            Assert.False(blank.GenerateEnabled);

            // The command (BugReportViewModel.cs:118-127) takes the application from the WPF main
            // window; with none there it passes null, and the report goes to the application data folder.
            string folder = new BugReport().GenerateBugReport(null, report.BugDescription, report.ContactName, report.ContactEmail);
            // The report folder lies under BugReports in the fixture's appData folder, and its
            // Report.txt holds the description.
            Assert.StartsWith(Path.Combine(appData, "BugReports"), folder);
            Assert.Contains("Stitching failed", File.ReadAllText(Path.Combine(folder, "Report.txt")));
        }

        [Fact]
        public void ASimplePromptAcceptsOnlyAUsableName()
        {
            var prompt = new SimplePromptDialogViewModel();
            prompt.EnteredText = "Sample 1";
            // A usable name has no error for EnteredText and enables OK.
            Assert.True(prompt.IsOkEnabled);
            Assert.Null(prompt["EnteredText"]);
            // A slash in the name disables OK and gives an Error beginning with "Entered Name"; a
            // name of only spaces is refused as well.
            prompt.EnteredText = "Sample/1";
            Assert.False(prompt.IsOkEnabled);
            Assert.StartsWith("Entered Name", prompt.Error);
            prompt.EnteredText = "  ";
            Assert.False(prompt.IsOkEnabled);
        }

        [Fact]
        public void TheSplashScreenShowsMessagesAndTheApplicationInfo()
        {
            var splash = new SplashScreenViewModel();
            // Set on the static SplashScreen so that the static SetSplashScreenMessage reaches
            // this instance; Dispose clears it again.
            ViewModelBase.SplashScreen = splash;
            var changed = new List<string>();
            // Changes are recorded from here on, so reading the titles below raises nothing and
            // only the message and the info update count.
            splash.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            Assert.Equal("Perseus", splash.WindowTitle);
            Assert.StartsWith("Perseus ", splash.ProductTitle);
            Assert.Equal("", splash.SplashScreenUri);

            // Set before Start and still shown afterwards, as the later check of Message proves.
            ViewModelBase.SetSplashScreenMessage("Connecting to microscope");
            var app = Start();
            splash.UpdateInfo(app.PerseusApplicationInfo);

            Assert.Equal("Connecting to microscope", splash.Message);
            // Exactly two notifications in this order: Message from the static setter and
            // SubProducts from UpdateInfo.
            Assert.Equal(new[] { "Message", "SubProducts" }, changed);
            // SubProducts is "Offline" followed by each plug-in's name, a space and its version,
            // in the plug-in container's order.
            Assert.Equal(new[] { "Offline" }.Concat(app.PluginContainer.Plugins.Values.Select(p => p.Name + " " + p.Version)), splash.SubProducts);
            Assert.Contains("Offline microscope 1.0.0.0", splash.SubProducts);
        }

        [Fact]
        public void AboutListsVersionsPlugInsTheMicroscopeAndTheLicensedOptions()
        {
            var app = Start();
            var microscope = (global::Perseus.Microscope.Offline.OfflineMicroscope)app.ActiveMicroscopeManager;
            // The microscope is disconnected first, so its rows can be shown to appear only after
            // it connects.
            microscope.Disconnect();
            var about = new AboutViewModel(app);
            var plugins = app.PluginContainer.Plugins.Values.ToList();

            // ProductTitle carries only the major and minor version numbers.
            Assert.Equal("Perseus " + app.PerseusApplicationInfo.Version.Major + "." + app.PerseusApplicationInfo.Version.Minor, about.ProductTitle);
            // SubProducts matches the splash screen's list with "Offline Viewer" added at the end.
            Assert.Equal(new[] { "Offline" }.Concat(plugins.Select(p => p.Name + " " + p.Version)).Concat(new[] { "Offline Viewer" }), about.SubProducts);
            // The first 2 + plug-in count rows are the application, the imaging library and one
            // row per plug-in. The imaging row is filtered out here because its version comes from
            // the file and is checked separately.
            Assert.Equal(new[] { "Application|1.0.0.0" }.Concat(plugins.Select(p => p.Name + "|" + p.Version)),
                about.Versions.Take(2 + plugins.Count).Where(v => v.Item1 != "Imaging").Select(v => v.Item1 + "|" + v.Item2));
            // The imaging library stands beside the view-model assembly.
            string imaging = Path.Combine(Path.GetDirectoryName(typeof(AboutViewModel).Assembly.Location), "Rendario.Imaging.RIPL.dll");
            // Versions[1] is the imaging row, whose value must equal that DLL's file version and
            // must not be empty.
            Assert.Equal(System.Diagnostics.FileVersionInfo.GetVersionInfo(imaging).FileVersion, about.Versions[1].Item2);
            Assert.NotEmpty(about.Versions[1].Item2);
            // Enabled options mirror the license manager's current options.
            Assert.Equal(app.ServiceContainer.GetService<Services.ILicenseManager>().CurrentLicensingOptions, about.EnabledOptions);
            Assert.False(about.IsTrialLicense);

            // A microscope that connects later adds its rows once.
            microscope.Connect();
            microscope.Disconnect();
            microscope.Connect();
            // Connecting, disconnecting and connecting again still leaves only one model row and
            // one version row after the plug-in rows.
            Assert.Equal(new[] { "Microscope Model|Offline", "Microscope Version|1.0" }, about.Versions.Skip(2 + plugins.Count).Select(v => v.Item1 + "|" + v.Item2));
        }

        [Fact]
        public void OptionsChosenAreKeptAcrossARestart()
        {
            // Options for a fresh application offer the three profile names, with Fast selected at
            // the start.
            var options = OptionsViewModel.Create(new PerseusApplication());
            Assert.Equal(new[] { "Fast", "Balanced", "Accurate" }, options.ProfileNames);
            Assert.Equal("Fast", options.CurrentProfileName);
            // The folder prompt is answered with OK and a projects folder in appData, so browsing
            // sets the project data folder.
            On<Rendario.Applications.Perseus.ViewModels.DirectoryPromptEventArgs>(h => ViewModelBase.DirectoryPrompted += h, h => ViewModelBase.DirectoryPrompted -= h, (s, e) =>
            {
                e.Result = PromptResult.Ok;
                e.SelectedPath = Path.Combine(appData, "projects");
            });

            // No save call follows any of these changes, and the checks below read them through a
            // new configuration manager, so each setter persists on its own.
            options.CurrentProfileName = "Accurate";
            options.BrowseProjectDataFolder();
            options.HistogramWhiteTail = new Rendario.Types.Percentage(2.5);
            // 60 % for the black tail is refused with a ValidationException, and the stored value
            // stays 0.1, as read back below.
            Assert.Throws<Rendario.Types.ValidationException>(() => options.HistogramBlackTail = new Rendario.Types.Percentage(60));
            var holder = options.HolderTypeList.Last();
            options.DefaultHolderType = holder;

            var config = new PerseusConfigurationManager();
            // Accurate is stored as preset 2, matching its index in the list Fast, Balanced,
            // Accurate.
            Assert.Equal(2, config.GetSettings<IStitchingSettings>().StitchingPreset);
            Assert.Equal(Path.Combine(appData, "projects"), config.GetSettings<IProjectSettings>().ProjectDataFolder);
            Assert.Equal(2.5f, config.GetSettings<IHistogramSettings>().WhiteTailPercent);
            Assert.Equal(0.1f, config.GetSettings<IHistogramSettings>().BlackTailPercent);
            // A second options view model on another new application reads the same choices back.
            var next = OptionsViewModel.Create(new PerseusApplication());
            Assert.Equal("Accurate", next.CurrentProfileName);
            Assert.Equal(holder.Guid, next.DefaultHolderType.Guid);
        }

        [Fact]
        public void TheWindowLayoutsThatTheVisibilityViewModelFollowsAreOneService()
        {
            var app = Start();
            // The concrete LayoutService and the ILayoutService lookup return the same instance.
            var layouts = app.ServiceContainer.GetService<LayoutService>();
            Assert.Same(layouts, app.ServiceContainer.GetService<Services.ILayoutService>());

            // WindowVisibilityViewModel (it does not load here) raises again each name that the
            // service raises: the panel names are those of its properties.
            var raised = new List<string>();
            layouts.PropertyChanged += (s, e) => raised.Add(e.PropertyName);
            // While the fine alignment layout is active the project cannot change; returning from
            // it allows that again.
            layouts.ProceedToLayout(layouts.FineAlignmentLayout);
            Assert.False(layouts.CanChangeProject);
            layouts.MainControlsIsExpanded = false;
            layouts.ReturnFromLayout(layouts.FineAlignmentLayout);
            Assert.True(layouts.CanChangeProject);
            // Only the first ten notifications are compared: the layout switch raises
            // ActualLayout, CanChangeProject and the panel visibilities, and the expansion change
            // then raises MainControlsIsExpanded.
            Assert.Equal(new[] { "ActualLayout", "CanChangeProject", "MiniViewerVisibility", "JobControlVisibility", "AlignmentSplitterVisibility",
                "AlignmentViewerVisibility", "FineAlignmentControlsVisibility", "MicroscopePanelVisibility", "PluginPanelVisibility", "MainControlsIsExpanded" },
                raised.Take(10));
        }

        [Fact]
        public void TheToolTipShowsAnAnnotationAfterItsDelayAndIgnoresHolderGraphics()
        {
            var tip = new ToolTipViewModel(null);
            var note = new AnnotationLayer { DisplayName = "Crack", Notes = "" };
            note.SetCenter(0.001, -0.002);

            // The holder outline is passed over, so the annotation after it becomes the hit layer
            // and supplies annotation content.
            tip.HitLayers = new List<IVisibleLayer> { new HolderOutlineLayer(), note };
            Assert.Same(note, tip.HitLayer);
            var content = Assert.IsType<AnnotationToolTipViewModel>(tip.ToolTipContent);
            Assert.Equal("Crack", content.Header);
            // Empty notes come out as null in the content.
            Assert.Null(content.Notes);
            // StageX and StageY hold the annotation's center: X is read in meters, Y by its raw
            // value.
            Assert.Equal(0.001, content.StageX.GetValue(Rendario.Types.LinearUnit.Meters), 9);
            Assert.Equal(-0.002, content.StageY.RawValue, 9);
            // Content is available at once, but the tip turns visible only after a delay, which is
            // polled for up to 100 × 20 ms = 2 s.
            Assert.False(tip.ToolTipVisible);
            for (int i = 0; i < 100 && !tip.ToolTipVisible; i++)
                System.Threading.Thread.Sleep(20);
            Assert.True(tip.ToolTipVisible);

            // When only holder graphics are hit, the hit layer, the content and the visibility are
            // all cleared.
            tip.HitLayers = new List<IVisibleLayer> { new HolderOutlineLayer() };
            Assert.Null(tip.HitLayer);
            Assert.Null(tip.ToolTipContent);
            Assert.False(tip.ToolTipVisible);
        }
    }
}
