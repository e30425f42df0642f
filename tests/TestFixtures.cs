using System;
using System.IO;
using Rendario;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Tiling;
using Rendario.Applications.Perseus.ViewModels;
using Rendario.Types;
using Xunit;

// The tests point PERSEUS_APPDATA (one process-wide variable) at their own folder, and ViewModelBase's events are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Perseus.Tests
{
    /// <summary>Points PERSEUS_APPDATA (one process-wide variable) at a temporary folder of the test's own, deleted after it.</summary>
    public abstract class AppDataFixture : IDisposable
    {
        protected readonly string appData = Path.Combine(Path.GetTempPath(), "perseus-test-" + Guid.NewGuid().ToString("N"));

        protected AppDataFixture()
        {
            Environment.SetEnvironmentVariable("PERSEUS_APPDATA", appData);
        }

        /// <summary>Answers ViewModelBase.Synchronize on the calling thread, as the start answers it on the Dispatcher.</summary>
        protected static readonly EventHandler<ViewModelBase.SynchronizeEventArgs> RunInline = (s, e) => e.Method.DynamicInvoke(e.Args);

        protected static PerseusApplication Start()
        {
            var app = new PerseusApplication();
            app.Initialize();
            return app;
        }

        /// <summary>Runs <paramref name="action"/> with <paramref name="handler"/> subscribed to a static event, e.g. a prompt that the test answers.</summary>
        protected static void WithHandler<T>(Action<EventHandler<T>> add, Action<EventHandler<T>> remove, EventHandler<T> handler, Action action)
        {
            add(handler);
            try { action(); }
            finally { remove(handler); }
        }

        public virtual void Dispose()
        {
            Environment.SetEnvironmentVariable("PERSEUS_APPDATA", null);
            try { Directory.Delete(appData, true); } catch (IOException) { }
        }
    }

    /// <summary>A started application with a new current project "P" holding the layer group <see cref="group"/>; quit after the test.</summary>
    public abstract class ProjectFixture : AppDataFixture
    {
        protected readonly PerseusApplication app;
        protected readonly PerseusProject project;
        protected readonly LayerGroup group = new LayerGroup { DisplayName = "Group" };
        private readonly bool synchronizeInline;

        /// <param name="synchronizeInline">Whether the test answers ViewModelBase.SynchronizeRequested (<see cref="AppDataFixture.RunInline"/>).</param>
        protected ProjectFixture(bool synchronizeInline = false)
        {
            this.synchronizeInline = synchronizeInline;
            if (synchronizeInline)
                ViewModelBase.SynchronizeRequested += RunInline;
            app = Start();
            project = app.ProjectManager.NewProject("P", "", app.ProjectManager.ProjectDataFolder, true);
            project.LayerGroups.Add(group);
        }

        public override void Dispose()
        {
            app.Quit();
            if (synchronizeInline)
                ViewModelBase.SynchronizeRequested -= RunInline;
            base.Dispose();
        }

        /// <summary>
        /// A tile layer of acquired tiles, added to <see cref="group"/> once acquired (so no background registration
        /// races the test), with the given channels; its images are given per column, row, plane and channel.
        /// </summary>
        protected TileLayer AcquiredLayer(int columns, int rows, int planes, int size, Func<int, int, int, int, RawImage> image, params string[] channels)
        {
            var layer = new TileLayer("Tiles", columns, rows) { Planes = planes, ScanResolution = new System.Drawing.Size(size, size) };
            foreach (string channel in channels)
                layer.ChannelDefinitions.Add(new ChannelDefinition(channel));
            foreach (TileData tile in layer.Tiles)
            {
                for (int c = 0; c < Math.Max(1, channels.Length); c++)
                    for (int p = 0; p < planes; p++)
                        TileImages.Save(image(tile.Column, tile.Row, p, c), layer, tile, project.FileSystemLocation, c, p, 0);
                tile.Acquired = true;
            }
            group.Layers.Add(layer);
            return layer;
        }

        /// <summary>Acquired 64 x 64 tiles cut with 16 pixels (25 %) overlap from one textured image, every plane alike, with one channel.</summary>
        protected TileLayer TexturedLayer(int columns, int rows, int planes, out RawImage whole)
        {
            var random = new Random(7);
            var texture = Gray(64 + 48 * (columns - 1), 64 + 48 * (rows - 1), (x, y) => random.Next(4096));
            var layer = new TileLayer("Tiles", columns, rows)
            {
                Planes = planes, ScanResolution = new System.Drawing.Size(64, 64),
                OverlapHorizontal = new Percentage(25), OverlapVertical = new Percentage(25)
            };
            foreach (TileData tile in layer.Tiles)
            {
                var part = Gray(64, 64, (x, y) => texture.GetIntensity(tile.Column * 48 + x, tile.Row * 48 + y));
                for (int p = 0; p < planes; p++)
                    TileImages.Save(part, layer, tile, project.FileSystemLocation, 0, p, 0);
                tile.Acquired = true;
            }
            layer.ChannelDefinitions.Add(new ChannelDefinition("Channel 1"));
            group.Layers.Add(layer);
            whole = texture;
            return layer;
        }

        /// <summary>A gray image of <paramref name="bits"/> significant bits with the given intensity per pixel.</summary>
        protected static RawImage Gray(int width, int height, Func<int, int, int> value, int bits = 16)
        {
            var image = new RawImage(width, height, RawImage.Encoding.Gray16, bits, RawImage.Access.ReadWrite);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    image.SetIntensity(x, y, value(x, y));
            return image;
        }
    }
}
