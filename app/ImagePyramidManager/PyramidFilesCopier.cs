/*
 * Copies an HD view into a layer's pyramid folder on a background thread and reports start,
 * progress and finish through events. Run first picks the channel folders, then lists their files
 * and copies each into ChannelN/Plane0, overwriting any file already there. A cancel flag is
 * checked before each file. The callback handed out with Started sets that flag. Any failure,
 * including cancellation, deletes the target folder and goes to Finished instead of being thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ImagePyramidManager
{
    /// <summary>
    /// Copies an HD view into a layer's pyramid folder on a worker thread: a single pyramid becomes
    /// Channel0/Plane0, a view with "ChannelN" sub-folders gives one channel each.
    /// </summary>
    public class PyramidFilesCopier : IPyramidFilesCopier
    {
        private readonly string sourceDir;
        private readonly string targetDir;
        private readonly ImagePyramidLayer layer;
        /// <summary>
        /// Volatile because the cancel callback may set it from another thread.
        /// </summary>
        private volatile bool cancelled;

        public PyramidFilesCopier(string sourceDir, string targetDir, ImagePyramidLayer layer)
        {
            this.sourceDir = sourceDir;
            this.targetDir = targetDir;
            this.layer = layer;
        }

        public event EventHandler<PyramidFilesCopyStartedEventArgs> Started;
        public event EventHandler<PyramidFilesCopyProgressChangedEventArgs> ProgressChanged;
        public event EventHandler<PyramidFilesCopyFinishedEventArgs> Finished;

        public void RunInBackground()
        {
            new Thread(Run) { IsBackground = true, Name = "Pyramid copy" }.Start();
        }

        private void Run()
        {
            Exception error = null;
            Started?.Invoke(this, new PyramidFilesCopyStartedEventArgs(sourceDir, (s, e) => cancelled = true));
            try
            {
                // When sourceDir is not itself a pyramid, Channel0, Channel1 and so on are taken
                // up to the first gap. With Channel0, Channel1 and Channel3, only the first two
                // are copied.
                var channels = ImagePyramid.IsPyramid(sourceDir)
                    ? new[] { sourceDir }
                    : Enumerable.Range(0, int.MaxValue).Select(i => Path.Combine(sourceDir, "Channel" + i)).TakeWhile(ImagePyramid.IsPyramid).ToArray();
                // Only top-level files are copied. c is the channel's index in that list.
                var files = channels.SelectMany((dir, c) => Directory.GetFiles(dir).Select(f => new { File = f, Channel = c })).ToList();
                for (int i = 0; i < files.Count; i++)
                {
                    if (cancelled)
                        throw new OperationCanceledException("The import was cancelled.");
                    string target = Path.Combine(targetDir, "Channel" + files[i].Channel, "Plane0");
                    Directory.CreateDirectory(target);
                    File.Copy(files[i].File, Path.Combine(target, Path.GetFileName(files[i].File)), true);
                    // Progress is in percent over all files. With four files, it reads 50 after
                    // the second.
                    ProgressChanged?.Invoke(this, new PyramidFilesCopyProgressChangedEventArgs(100.0 * (i + 1) / files.Count));
                }
            }
            catch (Exception ex)
            {
                error = ex;
                // The whole target folder is removed, including anything that was in it before the
                // copy.
                if (Directory.Exists(targetDir))
                    Directory.Delete(targetDir, true);
            }
            // Raised both on success and on failure. error is null only on success.
            Finished?.Invoke(this, new PyramidFilesCopyFinishedEventArgs(sourceDir, error, layer));
        }
    }
}
