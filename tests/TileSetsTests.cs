/*
 * Tests the tile-set features of the app against a project fixture. They cover stitching a layer
 * to files or back into the project, the microscope plug-in's panel controls, tile-set creation
 * and templates, plane projection, channel histograms and the TIFF files of a Z stack. Each test
 * builds its layers with the fixture's AcquiredLayer and Gray helpers and drives the view models
 * directly. Where the panel itself would queue work, the test queues the jobs on the app's job
 * director through Completed, which waits for them and checks that each one finished. Calculator
 * finds a layer's histogram analyzer and polls until it has counted pixels, so callers read a
 * filled histogram.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using Perseus.Microscope.Offline;
using Rendario;
using Rendario.Applications.Common.ImageAnalysis;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.ImagePyramidManager;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Tiling;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Applications.Perseus.ViewModels.LayerControlViewModels;
using Rendario.Imaging.IO;
using Rendario.Types;
using Xunit;
using Adapters = Rendario.Applications.Perseus.Plugin.Services.Adapters;
using ImageFormat = Rendario.Applications.Perseus.Project.ImageFormat;
using PromptResult = Rendario.Applications.Perseus.ViewModels.PromptResult;

namespace Perseus.Tests
{
    /// <summary>Tile set panel, tile set creation, templates, stitching, projection and channel histograms.</summary>
    public class TileSetsTests : ProjectFixture
    {
        public TileSetsTests() : base(synchronizeInline: true)
        {
        }

        /// <summary>Runs <paramref name="queue"/> and waits until the director has completed <paramref name="jobs"/> jobs.</summary>
        private List<IJob> Completed(int jobs, Action queue)
        {
            // Completion order is kept in this list. Access to it is locked because the director
            // may raise JobCompleted on threads other than the test's.
            var completed = new List<IJob>();
            // The count must equal the number of jobs that the queue action starts. If fewer
            // complete, the wait below times out after 60 seconds and the test fails.
            var done = new CountdownEvent(jobs);
            EventHandler<JobEventArgs> handler = (s, e) => { lock (completed) completed.Add(e.Job); done.Signal(); };
            // The handler is attached before anything is queued, so a job that finishes at once
            // still counts.
            app.JobDirector.JobCompleted += handler;
            try
            {
                queue();
                Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
            }
            finally
            {
                // Detaching in finally stops the handler from signalling a later test's jobs, even
                // when the wait assertion throws.
                app.JobDirector.JobCompleted -= handler;
            }
            // A job that reported completion in any other state, such as a failure, fails the test
            // here.
            Assert.All(completed, j => Assert.Equal(JobState.Completed, j.State));
            return completed;
        }

        /// <summary>The stitching options that the tile set panel (EnqueueForStitching, which does not load here) shows for a layer.</summary>
        private StitchingOptionsViewModel StitchingOptions(TileLayer layer)
        {
            // The layer's display name gets the " (stitched)" suffix, made unique within the
            // group. A layer named "Tiles" gives "Tiles (stitched)", which the project-stitch test
            // expects.
            string name = project.GetUniqueLayerName(group, layer.DisplayName + " (stitched)", true, null);
            // The default output path sits under the project folder, at the path the project uses
            // for a layer of that name in this group.
            string defaultFilename = Path.Combine(project.FileSystemLocation, PerseusProject.GetProjectFileSystemPath(group, name));
            // The formats offered come from the stitch manager for this layer. The dialog's format
            // filter in the file test is built from them.
            return new StitchingOptionsViewModel(layer.ChannelDefinitions.Count, true, ImageFormat.Unknown, name, defaultFilename)
            {
                AvailableImageFormats = app.StitchManager.GetSupportedOutputImageFormats(layer),
                DefaultFilename = defaultFilename
            };
        }

        [Fact]
        public void StitchingAllPlanesToAChosenFileQueuesAJobPerPlaneAndWritesEachPlane()
        {
            // There are two columns, one row and two planes of 32-pixel tiles. Pixel (0,0) of
            // column 0 on plane p is (0 + 0) * 50 + p = p. From x = 29 on, column 0's values match
            // those that column 1 starts with.
            var layer = AcquiredLayer(2, 1, 2, 32, (c, r, p, ch) => Gray(32, 32, (x, y) => (x + c * 29) * 50 + p), "Channel 1");
            var options = StitchingOptions(layer);
            options.StitchToFile = true;
            // The file dialog offers HD View, Tiff, OME Tiff and RAW; the user takes RAW.
            string output = Path.Combine(appData, "out", "mosaic.raw");
            // The handler stands in for the save dialog. It checks the filter, picks the fourth
            // entry and answers Ok with the chosen path.
            WithHandler<SaveFilePromptEventArgs>(h => ViewModelBase.SaveFilePrompted += h, h => ViewModelBase.SaveFilePrompted -= h, (s, e) =>
            {
                // A dialog filter holds description|pattern pairs, so a filter with eight '|'
                // pieces lists four formats.
                Assert.Equal(4, e.Filter.Split('|').Length / 2);
                e.FilterIndex = 4;
                e.SelectedFilename = output;
                e.Result = PromptResult.Ok;
            }, () => options.SelectFileCommand.Execute(null));
            // Picking the filter entry alone sets the options' format; the test never sets
            // ImageFormat itself.
            Assert.Equal(ImageFormat.Raw, options.ImageFormat);
            Assert.True(options.OkayEnabled);

            // As the panel does for all planes to a file: one job per plane, "-000" ... in the chosen folder.
            var jobs = Completed(2, () =>
            {
                for (int plane = 0; plane < layer.Planes; plane++)
                {
                    // The plane number goes in three digits before the extension. For plane 1,
                    // "mosaic.raw" becomes "mosaic-001.raw" in the same folder.
                    string file = Path.Combine(Path.GetDirectoryName(options.Filename), string.Format("{0}-{1:D3}{2}", Path.GetFileNameWithoutExtension(options.Filename), plane, Path.GetExtension(options.Filename)));
                    // Each job stitches one plane of the last time frame with no selection. It
                    // takes the crop and blend choices from the options.
                    app.JobDirector.QueueJob(new StitchJob(layer, plane, layer.TimeFrames - 1, null, project.FileSystemLocation, file, options.CropImage, options.BlendTiles)
                    { Flattened = options.Flattened, ImageFormat = options.ImageFormat });
                }
                // The director is started only after every plane's job is queued.
                app.JobDirector.Start();
            });
            Assert.Equal(2, jobs.Count);
            foreach (int plane in new[] { 0, 1 })
            {
                // "mosaic-00" + plane rebuilds the D3 name for planes 0 to 9. The first pixel of
                // each plane's mosaic must equal the plane number, as traced for the tile values
                // above.
                using (var mosaic = ImageFileReader.Load(Path.Combine(appData, "out", "mosaic-00" + plane + ".raw")))
                    Assert.Equal(plane, mosaic.GetIntensity(0, 0));
            }
        }

        [Fact]
        public void StitchingToTheProjectImportsAllPlanesAsOneLayer()
        {
            var layer = AcquiredLayer(2, 1, 2, 32, (c, r, p, ch) => Gray(32, 32, (x, y) => (x + c * 29) * 50), "Channel 1");
            var options = StitchingOptions(layer);
            // By default the options stitch into the project and can already be accepted.
            Assert.True(options.StitchToProject && options.OkayEnabled);
            var jobs = Completed(1, () =>
            {
                // One job with plane -1 covers every plane, as the single job and the test's name
                // show. It imports the resulting pyramid into the project instead of writing a
                // chosen format.
                app.JobDirector.QueueJob(new StitchJob(layer, -1, layer.TimeFrames - 1, null, project.FileSystemLocation, options.DefaultFilename, options.CropImage, options.BlendTiles)
                { ImportPyramidToProject = true, ImageFormat = ImageFormat.Unknown });
                app.JobDirector.Start();
            });

            var imported = ((StitchJob)jobs[0]).ImportedLayer;
            // The imported layer is inserted directly after its source in the group.
            Assert.Equal(group.Layers.IndexOf(layer) + 1, group.Layers.IndexOf(imported));
            Assert.Equal("Tiles (stitched)", imported.DisplayName);
            // Two 32-pixel columns stitch to a mosaic wider than a single tile.
            Assert.True(app.ImagePyramidManager.Get(imported.Guid).ImageSize.Width > 32);
            Assert.True(app.ImagePyramidManager.GetPyramidAttributes(imported.Guid).CanApplyColorMaps);
            // The pyramid for the imported layer's Guid must exist on disk under the project
            // folder.
            Assert.True(Directory.Exists(PerseusImagePyramidManager.GetPyramidLocation(project.FileSystemLocation, imported.Guid, 0, 1)));
        }

        [Fact]
        public void ThePanelShowsTheMicroscopePlugInsControlsWhichSetItsAcquisition()
        {
            // A single 8-pixel tile is enough; only the plug-in lookups are tested.
            var layer = AcquiredLayer(1, 1, 1, 8, (c, r, p, ch) => Gray(8, 8, (x, y) => 1), "Channel 1");
            // The plug-in container works on plug-in interfaces, so the layer is wrapped in an
            // adapter first.
            ITileLayer adapter = Adapters.CreateAdapter(layer);
            var controls = app.ServiceContainer.GetService<IUIPluginContainer>();
            // Single requires exactly one edit control that can serve the adapter. The cast also
            // requires it to be the acquisition settings control.
            var basic = Assert.IsType<AcquisitionSettingsControl>(controls.GetControlInterfaces<ITileLayerEditControl>().Single(c => c.CanServe(adapter)).Control);
            Assert.NotNull(controls.GetControlInterfaces<IAdvancedAcquisitionParametersControl>().Single(c => c.CanServe(adapter)).Control);
            Assert.NotNull(controls.GetControlInterfaces<ITileLayerToolbarControl>().Single(c => c.CanServe(adapter)).Control);
            Assert.True(app.PluginContainer.GetTileLayerManager(adapter).IsStitchingSupported(adapter));

            // Setting the control's HFW writes through to the active microscope, compared to six
            // decimals.
            basic.HfwMicrometers = 250;
            Assert.Equal(250, app.ActiveMicroscopeManager.Hfw.Micrometers, 6);
        }

        [Fact]
        public void ANewTileSetTakesTheChosenNameManagerAndTemplate()
        {
            // The source's tile HFW is 3e-4 m, that is 300 µm, so a layer built from the template
            // can be told apart by this value.
            var source = new TileLayer("Source", 1, 1) { TileHfw = new Length(3e-4, LinearUnit.Meters) };
            source.ChannelDefinitions.Add(new ChannelDefinition("DAPI"));
            var template = app.TileLayerManager.CreateTemplateFromTileLayer(source);
            app.TileLayerManager.AddTemplate(template);

            var dialog = new TileSetCreateViewModel(app);
            // Only the offline tile-layer manager is registered, and its list entry shows the text
            // checked below.
            var item = Assert.Single(dialog.TileLayerManagerItems);
            Assert.Equal("Offline tile set", item.ToString());
            // The default slot (no default template yet) comes first, then the stored template.
            Assert.Equal(new TileSetTemplate[] { null, template }, dialog.TileSetTemplateItems.Select(i => i.TileSetTemplate));
            // The slash makes the name invalid. The OK button is disabled and the error indexer
            // reports a message for the property.
            dialog.TileLayerName = "a/b";
            Assert.False(dialog.OkEnabled);
            Assert.NotNull(dialog["TileLayerName"]);
            dialog.TileLayerName = "Scan";
            Assert.True(dialog.OkEnabled);
            dialog.SelectedTileSetTemplateItem = dialog.TileSetTemplateItems[1];
            dialog.OkCommand.Execute(null);
            Assert.True(dialog.DialogResult);

            // The layer is created from what the accepted dialog holds: the selected manager, the
            // name and the template.
            var layer = app.TileLayerManager.CreateNewTileLayer(dialog.SelectedTileLayerManager, group, dialog.TileLayerName,
                new PointLength(0, 0, LinearUnit.Meters), dialog.SelectedTileSetTemplate, null, false);
            Assert.Equal("Scan", layer.DisplayName);
            // The HFW comes from the template, not from the manager's defaults.
            Assert.Equal(3e-4, layer.TileHfw.RawValue, 9);
            Assert.Contains(layer, group.Layers);
            // Each tile set made from the template has channels of its own.
            var second = app.TileLayerManager.CreateNewTileLayer(dialog.SelectedTileLayerManager, group, "Scan", new PointLength(0, 0, LinearUnit.Meters), template, null, false);
            Assert.Equal("DAPI", second.ChannelDefinitions.Single().DisplayName);
            // Both layers copy the template's channel name, but each gets a channel Guid of its
            // own.
            Assert.NotEqual(layer.ChannelDefinitions.Single().Guid, second.ChannelDefinitions.Single().Guid);
            // The next dialog starts from the accepted name and manager.
            Assert.Equal("Scan", new TileSetCreateViewModel(app).TileLayerName);
        }

        [Fact]
        public void TheNameErrorIsCurrentWhenTheNameChangeIsAnnounced()
        {
            var dialog = new TileSetCreateViewModel(app);
            var seen = new List<string>();
            // The handler reads the validation error while the change is being announced. A
            // listener therefore sees the error for the new name, not the old one.
            dialog.PropertyChanged += (s, e) => { if (e.PropertyName == "TileLayerName") seen.Add(dialog["TileLayerName"]); };
            dialog.TileLayerName = "a/b";
            dialog.TileLayerName = "Scan";
            // "a/b" must already have its error when announced, and "Scan" must already have none.
            // seen holds one entry per TileLayerName change.
            Assert.NotNull(seen[0]);
            Assert.Null(seen[1]);
        }

        [Fact]
        public void ATemplateMadeFromALayerIsStoredListedAppliedAndDeleted()
        {
            var layer = new TileLayer("Layer", 1, 1) { TileHfw = new Length(2e-4, LinearUnit.Meters) };
            group.Layers.Add(layer);
            var uiPlugins = app.ServiceContainer.GetService<IUIPluginContainer>();
            // Both view models share the app's tile-layer manager, so a template stored through
            // one appears in the other's list.
            var create = new CreateTileSetTemplateViewModel(app.TileLayerManager, uiPlugins);
            var templates = new TileSetTemplatesViewModel(app.TileLayerManager, uiPlugins);

            // "New Template..." on the layer's menu asks for a new template; its editor shows it as new.
            WithHandler<EventArgs<TileSetTemplate>>(h => ViewModelBase.CreateTemplate += h, h => ViewModelBase.CreateTemplate -= h,
                (s, e) => create.Template = e.Data, () => new TemplateMenuItem(app.TileLayerManager, layer, null).Command.Execute(null));
            var editor = Assert.IsType<TemplateSettingsControl>(create.SettingsContent);
            Assert.True(editor.TemplateIsNew);
            // Storing adds the template to the manager, and the list view model picks it up
            // without being refreshed.
            create.StoreCommand.Execute(null);
            var stored = Assert.Single(templates.Templates);
            Assert.Same(create.Template, stored);
            // A layer made from the stored template takes the source layer's 2e-4 m HFW.
            Assert.Equal(2e-4, stored.CreateLayer("T", 1, 1).TileHfw.RawValue, 9);

            // Saving the layer into it again takes the layer's new settings.
            layer.TileHfw = new Length(5e-4, LinearUnit.Meters);
            // A menu item built with an existing template overwrites that template from the
            // layer's current settings.
            new TemplateMenuItem(app.TileLayerManager, layer, stored).Command.Execute(null);
            Assert.Equal(5e-4, stored.CreateLayer("T", 1, 1).TileHfw.RawValue, 9);
            stored.DisplayName = "Renamed";
            // A fresh configuration manager reads back the stored settings. The rename and the new
            // HFW have therefore been persisted without any explicit save.
            var reread = new PerseusConfigurationManager().GetSettings<ITileSetTemplatesSettings>().Templates.Single();
            Assert.Equal("Renamed", reread.DisplayName);
            Assert.Equal(5e-4, reread.CreateLayer("T", 1, 1).TileHfw.RawValue, 9);

            // A default template is listed first and cannot be deleted; the other one can.
            var defaultTemplate = app.TileLayerManager.CreateTemplateFromTileLayer(layer);
            // The default flag is set before adding, which puts this template ahead of the stored
            // one in the list.
            defaultTemplate.IsDefault = true;
            app.TileLayerManager.AddTemplate(defaultTemplate);
            Assert.Same(defaultTemplate, templates.Templates[0]);
            templates.CurrentTemplate = defaultTemplate;
            Assert.False(templates.DeleteEnabled);
            templates.CurrentTemplate = stored;
            Assert.False(Assert.IsType<TemplateSettingsControl>(templates.SettingsContent).TemplateIsNew);
            Assert.True(templates.DeleteEnabled);
            // Deleting removes the current template and clears the selection.
            templates.DeleteCommand.Execute(null);
            Assert.Equal(new[] { defaultTemplate }, templates.Templates);
            Assert.Null(templates.CurrentTemplate);
        }

        [Fact]
        public void AProjectionOfAPlaneRangeIsANewLayerWithItsOwnChannelHistogram()
        {
            // There are three planes of 8-pixel tiles with values 1000 * plane + x, so plane 0
            // holds 0..7, plane 1 holds 1000..1007 and plane 2 holds 2000..2007. The final
            // argument gives 12-bit tiles.
            var source = AcquiredLayer(2, 1, 3, 8, (c, r, p, ch) => Gray(8, 8, (x, y) => 1000 * p + x, 12), "Channel 1");
            // The MIP view model: copy the grid beside the source, name it, project the chosen planes (shown from 1).
            var mip = app.TileLayerManager.CopyGrid(source, project.FindActiveGroup(), "Tiles MIP", false);
            // The copy is named uniquely within the group it was placed in.
            project.AssignUniqueLayerName(project.FindOwnerGroup(mip), mip, true);
            mip.IsMIPLayer = true;
            // The dialog's indices are one-based. Lower 1 and upper 2 select the first two planes.
            var range = new ZPlaneSelectViewModel(source, source.Planes, source.FirstPlaneDistance, source.PlaneSpacing) { ZLowerIndex = 1, ZUpperIndex = 2 };
            // The one-based range becomes zero-based indices. Range(1, 2 - 1 + 1) gives 1 and 2,
            // and subtracting one gives planes 0 and 1.
            var planes = Enumerable.Range(range.ZLowerIndex, range.ZUpperIndex - range.ZLowerIndex + 1).Select(i => i - 1).ToList();
            Completed(1, () =>
            {
                // The maximum of planes 0 and 1 is taken per pixel, so each projected pixel is
                // 1000 + x.
                app.JobDirector.QueueJob(new MipJob(source, mip, planes, false, ProjectionTechnique.MaximumIntensityProjection));
                app.JobDirector.Start();
            });

            Assert.Contains(mip, group.Layers);
            Assert.All(mip.Tiles.Cast<TileData>(), t => Assert.True(t.Acquired));
            Assert.NotEqual(source.ChannelDefinitions[0].Guid, mip.ChannelDefinitions[0].Guid);
            // The projection's histogram counts its own pixels (plane 2 of the source: 1000 + x).
            var histogram = Calculator(mip).Histogram;
            // Two tiles of 8 × 8 pixels give 2 * 64 = 128 counted values.
            Assert.Equal(2 * 64, histogram.NumValues);
            // Only plane 1 feeds these extremes: 1000 at x = 0 and 1007 at x = 7.
            Assert.Equal(1000, histogram.PixelMin);
            Assert.Equal(1007, histogram.PixelMax);
            // The projection has its own analyzer and histogram, not the source's.
            Assert.NotSame(histogram, Calculator(source).Histogram);
        }

        [Fact]
        public void ThePlaneDepthShowsOnceAPlaneIsChosen()
        {
            var layer = AcquiredLayer(1, 1, 3, 8, (c, r, p, ch) => Gray(8, 8, (x, y) => 1), "Channel 1");
            // The plane depth stays hidden until a plane index is chosen, and its change is
            // announced.
            var dialog = new ZPlaneSelectViewModel(layer, layer.Planes);
            var changed = new List<string>();
            dialog.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            Assert.False(dialog.ZPlaneVisible);
            dialog.ZIndex = 2;
            Assert.True(dialog.ZPlaneVisible);
            Assert.Contains("ZPlaneVisible", changed);
        }

        private TileSetHistogramCalculator Calculator(TileLayer layer)
        {
            // Analyzers are looked up by the layer's first channel Guid. Single requires exactly
            // one histogram calculator for that channel.
            var calculator = (TileSetHistogramCalculator)app.ImageAnalysisManager.GetAnalyzers(layer.ChannelDefinitions[0].Guid, typeof(TileSetHistogramCalculator)).Single();
            // The histogram is waited on for up to ten seconds, until it has counted at least one
            // pixel.
            Assert.True(SpinWait.SpinUntil(() => calculator.Histogram.NumValues > 0, 10000));
            return calculator;
        }

        [Fact]
        public void ChannelHistogramsSpanTheTilesSampleRangeAndAppliedSettingsAreKept()
        {
            // 12-bit tiles: half the pixels at 100, half at 4000.
            var layer = AcquiredLayer(1, 1, 1, 16, (c, r, p, ch) => Gray(16, 16, (x, y) => x < 8 ? 100 : 4000, 12), "Channel 1");
            var channel = layer.ChannelDefinitions[0];
            // A 16 × 16 tile with x < 8 at 100 has 8 columns of 16 rows, which is 128 pixels at
            // each value.
            var histogram = (Histogram)Calculator(layer).Histogram;
            // Calculator only waited for some pixels, so this waits until all 16 * 16 = 256 are
            // counted.
            Assert.True(SpinWait.SpinUntil(() => histogram.NumValues == 256, 10000));
            // The new channel's user range (0..65535) now ends where the tiles' intensities can end.
            Assert.True(SpinWait.SpinUntil(() => channel.UserMaxPixelIntensity == 4095, 10000));
            // For 12-bit samples the histogram spans 0 to 2^12 - 1 = 4095.
            Assert.Equal(0, histogram.MinPixelIntensity);
            Assert.Equal(4095, histogram.MaxPixelIntensity);
            Assert.Equal(128, histogram.Bins[histogram.GetBinIndex(100)]);
            Assert.Equal(128, histogram.Bins[histogram.GetBinIndex(4000)]);
            Assert.Equal(100, histogram.PixelMin);
            Assert.Equal(4000, histogram.PixelMax);
            // Tails of 1 % cut nothing away: the range runs from the lower to the upper bin.
            double min = histogram.GetPixelMin(1), max = histogram.GetPixelMax(1);
            // The bounds allow ±10 around the true extremes, since the 1 % cut resolves to a bin
            // rather than to an exact pixel value.
            Assert.InRange(min, 90, 110);
            Assert.InRange(max, 3990, 4010);

            // Channel correlation applies the range, colour, gamma and inversion (after the configured pause) ...
            Assert.True(double.Parse(ConfigurationManager.AppSettings["ChannelColorCorrelation.DebounceTimeout"]) > 0);
            int applied = 0;
            channel.ChangesApplied += (s, e) => applied++;
            // Convert.ToUInt16 rounds the bin-based doubles to the nearest whole intensity.
            channel.UserMinPixelIntensity = Convert.ToUInt16(min);
            channel.UserMaxPixelIntensity = Convert.ToUInt16(max);
            // The uint literal exceeds int.MaxValue, so it is cast unchecked to the int ARGB
            // field.
            channel.IntensityColorArgb = unchecked((int)0xFF00FF00);
            channel.Gamma = 0.5;
            channel.InvertIntensity = true;
            // ... with a colour map over the channel's range.
            channel.ColorMaps.Add(new ColorMap { UserMinPixelIntensity = channel.UserMinPixelIntensity, UserMaxPixelIntensity = channel.UserMaxPixelIntensity, ColorArgb = unchecked((int)0xFFFF0000), IsSolid = true });
            // After six edits, one ApplyChanges raises ChangesApplied exactly once.
            channel.ApplyChanges();
            Assert.Equal(1, applied);

            // The saved project keeps them.
            app.ProjectManager.SaveProject(true);
            // The layer is found in the reloaded project by its Guid, and its first channel is
            // taken.
            var read = PerseusProject.ReadFrom(Path.Combine(project.FileSystemLocation, "MapsProject.xml")).AllLayers<TileLayer>(false).Single(l => l.Guid == layer.Guid).ChannelDefinitions[0];
            Assert.Equal(channel.UserMinPixelIntensity, read.UserMinPixelIntensity);
            Assert.Equal(channel.UserMaxPixelIntensity, read.UserMaxPixelIntensity);
            Assert.Equal(0.5, read.Gamma);
            Assert.True(read.InvertIntensity);
            Assert.Equal(unchecked((int)0xFF00FF00), read.IntensityColorArgb);
            var map = Assert.Single(read.ColorMaps);
            Assert.Equal(unchecked((int)0xFFFF0000), map.ColorArgb);
            // The saved channel also keeps its histogram's 12-bit upper intensity.
            Assert.Equal(4095, read.Histogram.MaxPixelIntensity);
        }

        [Fact]
        public void TheZStackReadsEachPlaneOfATileFromATiffInTheLayersTileFolder()
        {
            // There are three planes whose pixels all hold 20000 + plane. The value needs 16-bit
            // samples to be stored exactly.
            var layer = AcquiredLayer(1, 1, 3, 8, (c, r, p, ch) => Gray(8, 8, (x, y) => 20000 + p), "Channel 1");
            var tile = layer.Tiles[0, 0];
            string folder = layer.GetTilesLocation(project.FileSystemLocation);
            for (int plane = 0; plane < 3; plane++)
            {
                // Each image name is built from the tile for channel 0, the plane and the last
                // time frame, under the layer's tile folder.
                string file = Path.Combine(folder, tile.GetImageFilename(0, plane, layer.TimeFrames - 1));
                // The file's first four bytes must equal the listed TIFF header bytes, whatever
                // reader is used afterwards.
                Assert.Equal(new byte[] { (byte)'I', (byte)'I', 42, 0 }, File.ReadAllBytes(file).Take(4).ToArray());
                using (var image = ImageFileReader.Load(file))
                {
                    Assert.Equal(RawImage.Encoding.Gray16, image.Descriptor.Encoding);
                    // Reading any pixel, here (3,3), returns exactly the plane's value.
                    Assert.Equal(20000 + plane, image.GetIntensity(3, 3));
                }
            }
        }
    }
}
