using System;
using System.IO;
using Rendario.Applications.Perseus.Project;
using System.ComponentModel;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using Rendario.Logging;
using System.Windows.Media;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Rendario.Applications.Perseus.ViewModels
{
    /// <summary>
    /// Manages images in a Z-stack for a given tile location.
    /// The ImageSource property of this class can be bound, and
    /// it will be updated to the image of the plane index.
    /// </summary>
    public class TileImageStack : INotifyPropertyChanged, IDisposable
    {
        #region Types

        private class ImageLoaderImageAvailableEventArgs : EventArgs
        {
            public ImageLoaderImageAvailableEventArgs(int column, int row, int plane, BitmapSource bitmapSource, int pixelDepth)
            {
                Column = column;
                Row = row;
                Plane = plane;
                BitmapSource = bitmapSource;
                PixelDepth = pixelDepth;
            }
            public int Column
            {
                get;
                private set;
            }
            public int Row
            {
                get;
                private set;
            }
            public int Plane
            {
                get;
                private set;
            }
            public BitmapSource BitmapSource
            {
                get;
                private set;
            }
            public int PixelDepth
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Class that loads images asynchronously.
        /// </summary>
        private class ImageLoader : IDisposable
        {
            #region Types

            /// <summary>
            /// Class that defines image load request.
            /// </summary>
            private class ImageLoadRequest
            {
                /// <summary>
                /// Constructor.
                /// </summary>
                /// <param name="column">Tile column.</param>
                /// <param name="row">Tile row.</param>
                /// <param name="plane">Plane.</param>
                /// <param name="filename">Full path to image file.</param>
                public ImageLoadRequest(int column, int row, int plane, string filename)
                {
                    Filename = filename;
                    Column = column;
                    Row = row;
                    Plane = plane;
                }
                /// <summary>
                /// Image full path.
                /// </summary>
                public string Filename
                {
                    get;
                    private set;
                }
                /// <summary>
                /// Tile column.
                /// </summary>
                public int Column
                {
                    get;
                    private set;
                }
                /// <summary>
                /// Tile row.
                /// </summary>
                public int Row
                {
                    get;
                    private set;
                }
                /// <summary>
                /// Image plane.
                /// </summary>
                public int Plane
                {
                    get;
                    private set;
                }
            }

            #endregion Types

            #region Fields

            private IList<ImageLoadRequest> requests;
            private ManualResetEvent filledEvent;
            private ManualResetEvent finishEvent;
            private BackgroundWorker loadWorker;

            #endregion Fields

            #region Constructors

            /// <summary>
            /// Constructor.
            /// </summary>
            public ImageLoader()
            {
                requests = new List<ImageLoadRequest>();

                filledEvent = new ManualResetEvent(false);
                finishEvent = new ManualResetEvent(false);

                loadWorker = new BackgroundWorker();
                loadWorker.DoWork += loadWorker_DoWork;
                loadWorker.RunWorkerAsync();
            }

            #endregion Constructors

            #region Functions

            public void Dispose()
            {
                // This only signals the worker loop to exit; the events are not closed here, and
                // any load already in progress finishes first.
                finishEvent.Set();
            }

            public void Clear()
            {
                lock (requests)
                {
                    requests.Clear();
                    // Clearing the list and resetting the event happen under the lock so a
                    // concurrent PushToBack cannot leave an item queued with the event reset.
                    filledEvent.Reset();
                }
            }

            /// <summary>
            /// Pushes a request to the back of the queue.
            /// </summary>
            /// <param name="column">Tile column.</param>
            /// <param name="row">Tile row.</param>
            /// <param name="plane">Plane.</param>
            /// <param name="filename">Full path to image file.</param>
            public void PushToBack(int column, int row, int plane, string filename)
            {
                lock (requests)
                {
                    ImageLoadRequest request = new ImageLoadRequest(column, row, plane, filename);

                    requests.Add(request);
                    filledEvent.Set();
                }
            }

            private ImageLoadRequest PeekFirst()
            {
                lock (requests)
                {
                    if (requests.Count > 0)
                    {
                        return requests[0];
                    }
                    return null;
                }
            }

            private bool PopFirst(ImageLoadRequest req)
            {
                lock (requests)
                {
                    if (requests.Count > 0)
                    {
                        if (Object.ReferenceEquals(req, requests[0]))
                        {
                            requests.RemoveAt(0);
                            if (requests.Count == 0)
                            {
                                // filledEvent is reset only when the queue becomes empty, so the
                                // worker keeps waking while any request remains.
                                filledEvent.Reset();
                            }
                            return true;
                        }
                        return false;
                    }
                    return false;
                }
            }

            #endregion Functions

            #region Events

            /// <summary>
            /// Event is triggered when new image is available.
            /// </summary>
            public event EventHandler<ImageLoaderImageAvailableEventArgs> ImageAvailable;
            private void OnImageAvailable(int column, int row, int plane, BitmapSource bitmapSource, int pixelDepth)
            {
                EventHandler<ImageLoaderImageAvailableEventArgs> handler = ImageAvailable;
                if (null != handler)
                {
                    handler(this, new ImageLoaderImageAvailableEventArgs(column, row, plane, bitmapSource, pixelDepth));
                }
            }

            #endregion Events

            #region Event Handlers

            private void loadWorker_DoWork(object sender, DoWorkEventArgs e)
            {
                WaitHandle[] eventArray = new WaitHandle[2];
                eventArray[0] = finishEvent;
                eventArray[1] = filledEvent;

                while (true)
                {
                    // Index 0 is finishEvent, so when both events are set WaitAny returns 0 and
                    // shutdown takes priority over pending requests.
                    if (0 == WaitHandle.WaitAny(eventArray))
                    {
                        // event request finish
                        break;
                    }
                    // must be filledIvent
                    ImageLoadRequest req = PeekFirst();
                    if (null != req)
                    {
                        // peek one item from beggining of queue
                        int pixelDepth;
                        // The file is decoded outside the lock so callers can still push or clear
                        // requests during a slow load.
                        BitmapSource img = OpenImage(req.Filename, out pixelDepth);
                        if (null != img)
                        {
                            // event if false, image is not used, but must be freed to free thread for other jobs!
                            // freezing is neccessary, otherwise the BitmapSource must be accessed from UI thread
                            // which would cause deadlock
                            img.Freeze();
                            // PopFirst takes the same lock again; Monitor locks are reentrant, so
                            // this nested acquisition does not block. Holding the lock across the
                            // check and the event call means Clear cannot run between confirming
                            // the request is still first and raising ImageAvailable.
                            lock (requests)
                            {
                                // check,that it is still OK to pop first item and send it
                                if (PopFirst(req))
                                {
                                    // The handler runs on the worker thread while the requests
                                    // lock is held, so a handler that calls back into PushToBack
                                    // or Clear from another thread would wait on this lock.
                                    OnImageAvailable(req.Column, req.Row, req.Plane, img, pixelDepth);
                                }
                            }
                        }
                        else
                        {
                            // failed load the image, remove it from the list
                            // otherwise we end up in endless loop
                            PopFirst(req);
                        }
                    }
                }
            }

            #endregion Event Handlers

            #region Methods

            private BitmapSource OpenImage(string fileName, out int pixelDepth)
            {
                try
                {
                    // A missing file returns null without logging, and the worker then removes the
                    // request.
                    if (!File.Exists(fileName))
                    {
                        pixelDepth = 0;
                        return null;
                    }

                    System.IO.Stream stream = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                    using (stream)
                    {
                        // OnLoad caching reads the whole frame before the stream is disposed at
                        // the end of the using block.
                        TiffBitmapDecoder decoder = new TiffBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        // Only the first frame of the TIFF is used; any further pages in the file
                        // are ignored.
                        BitmapFrame frame = decoder.Frames[0];
                        return ApplyFrame(frame, out pixelDepth);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Cannot load image to ZStack: " + fileName, "InternalError", "TileImageStack.ImageLoader", ex);
                }

                pixelDepth = 0;
                return null;
            }

            private BitmapSource ApplyFrame(BitmapFrame frame, out int pixelDepth)
            {
                int bpp = frame.Format.BitsPerPixel;
                // Every frame is scaled down to a quarter in each direction before any conversion,
                // so a 2048 x 2048 tile becomes 512 x 512 and all later buffers are sized from the
                // scaled image.
                BitmapSource defaultResizedBMP = new TransformedBitmap(frame, new ScaleTransform(0.25, 0.25));
                // Only 16-bit frames go through the Bgra32 conversion; any other depth is returned
                // scaled but otherwise unchanged, with its own bits per pixel reported.
                if (16 == bpp)
                {
                    BitmapSource formattedBMP;

                    if (defaultResizedBMP.Format != PixelFormats.Gray16)
                    {
                        // The format is checked on the scaled bitmap, and any other 16-bit format
                        // is converted to Gray16 so CopyPixels can fill a ushort-per-pixel array.
                        formattedBMP = new FormatConvertedBitmap(defaultResizedBMP, PixelFormats.Gray16, null, 0);
                    }
                    else
                    {
                        formattedBMP = defaultResizedBMP;
                    }

                    // This is a 16bit image. Convert to Bgra
                    // Reference: http://msdn.microsoft.com/en-us/library/system.windows.media.pixelformats.aspx
                    WriteableBitmap bitmap = new WriteableBitmap(formattedBMP.PixelWidth, formattedBMP.PixelHeight,
                        formattedBMP.DpiX, formattedBMP.DpiY, PixelFormats.Bgra32, null);
                    bitmap.Lock();

                    // Gray16 holds two bytes per pixel, so the source stride is width * 2; for a
                    // 100-pixel-wide scaled frame that is 200 bytes per row.
                    int rowWith16Bits = formattedBMP.PixelWidth * 2;  
                    // Bgra32 holds four bytes per pixel, so the target stride is width * 4; the
                    // same 100-pixel row is 400 bytes.
                    int rowWith32BitBMP = formattedBMP.PixelWidth * 4;
                    System.Windows.Int32Rect rect = new System.Windows.Int32Rect(0, 0, formattedBMP.PixelWidth, formattedBMP.PixelHeight);
                    ushort[] bmpPixels = new ushort[formattedBMP.PixelHeight * formattedBMP.PixelWidth];
                    formattedBMP.CopyPixels(rect, bmpPixels, rowWith16Bits, 0);

                    // Two ushorts per output pixel make four bytes, matching one Bgra32 pixel, so
                    // this buffer has exactly the size WritePixels expects at the 32-bit stride.
                    ushort[] bmp64BPPPixels = new ushort[formattedBMP.PixelHeight * formattedBMP.PixelWidth * 2];

                    int height = formattedBMP.PixelHeight;
                    int width = formattedBMP.PixelWidth;
                    for (int i = 0; i < height; i++)
                    {
                        for (int j = 0; j < width; j++)
                        {
                            // On little-endian memory the low byte of the gray value becomes blue
                            // and the high byte becomes green, so the displayed colour comes from
                            // the raw 16-bit value split across two channels rather than from a
                            // gray level.
                            bmp64BPPPixels[i * width * 2 + j * 2] = bmpPixels[i * width + j];
                            // 0xFFFF writes 0xFF into both red and alpha, so every output pixel is
                            // opaque with a full red channel.
                            bmp64BPPPixels[i * width * 2 + j * 2 + 1] = 0xFFFF;
                        }
                    }

                    // Copy the Bgra32 pixels to the WriteableBitmap
                    GCHandle pinnedPixels = GCHandle.Alloc(bmp64BPPPixels, GCHandleType.Pinned);
                    IntPtr pBmp64BPPPixels = pinnedPixels.AddrOfPinnedObject();

                    // The buffer size passed is height * 32-bit stride; with 100 x 80 output
                    // pixels that is 80 * 400 = 32000 bytes, equal to the length of bmp64BPPPixels
                    // in bytes.
                    bitmap.WritePixels(rect, pBmp64BPPPixels, formattedBMP.PixelHeight * rowWith32BitBMP, rowWith32BitBMP);
                    // The pin is released only after WritePixels has copied from the pointer;
                    // freeing it earlier would let the GC move the array while it is being read.
                    // If WritePixels throws, this line is skipped and the handle stays allocated.
                    pinnedPixels.Free();

                    bitmap.AddDirtyRect(rect);
                    bitmap.Unlock();
                    pixelDepth = 16;
                    return bitmap;
                }

                pixelDepth = defaultResizedBMP.Format.BitsPerPixel;
                return defaultResizedBMP;
            }

            #endregion Methods
        }

        #endregion Types

        #region Fields

        private TileLayer tileLayer;
        private TileData tile;
        private string fileSystemLocation = String.Empty;
        private int planeIndex;
        private IList<BitmapSource> images = new List<BitmapSource>();
        private BitmapSource imageSource;
        private int pixelDepth;
        private PointF position = new PointF(0.0f, 0.0f);
        private SizeF size = new SizeF(0.0f, 0.0f);
        private ImageLoader imageLoader;
        private int currentChannelIndex = 0;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        public TileImageStack()
        {
            imageLoader = new ImageLoader();
            imageLoader.ImageAvailable += imageLoader_ImageAvailable;
        }

        #endregion Constructors

        #region properties

        public int CurrentChannelIndex
        {
            get 
            {
                return currentChannelIndex;
            }
            set
            {
                if (currentChannelIndex != value)
                {
                    currentChannelIndex = value;
                    OnPropertyChanged("CurrentChannelIndex");
                }
            }
        }

        #endregion properties

        public void Dispose()
        {
            imageLoader.ImageAvailable -= imageLoader_ImageAvailable;
            imageLoader.Dispose();
        }

        private void imageLoader_ImageAvailable(object sender, ImageLoaderImageAvailableEventArgs args)
        {
            // Runs on the loader's thread; the lock keeps a plane change on the UI thread from
            // interleaving, so the image shown is always the one of the current plane.
            lock (images)
            {
                // Image loaded, add to list
                images[args.Plane] = args.BitmapSource;
                // update current image source, if this is the active plane
                // (or if not in list of queued images)
                UpdateImageSource();
            }

            // Update pixel depth
            PixelDepth = args.PixelDepth;
        }

        public void Clear()
        {
            tileLayer = null;
            tile = null;
            imageLoader.Clear();
            images.Clear();
            // Setting -1 triggers UpdateImageSource, which sets ImageSource to null, and
            // UpdateLoaderQueue does nothing for a negative index.
            PlaneIndex = -1;
        }

        public void ClearPlane(int index)
        {
            // Indices beyond the list are ignored, but a negative index still throws from the
            // indexer.
            if (index < images.Count)
            {
                images[index] = null;
            }
            if (index == this.PlaneIndex)
            {
                UpdateImageSource();
            }
        }

        /// <summary>
        /// Initialize stack of images for a given tile.
        /// </summary>
        /// <remarks>
        /// The actual images will be pushed onto queue to be loaded on background thread.
        /// actual requested image will have highest priority.
        /// </remarks>
        /// <param name="tileLayer">Tile layer.</param>
        /// <param name="column">Tile column.</param>
        /// <param name="row">Tile row.</param>
        /// <param name="fileSystemTilesLocation">Full path to folder with tile files.</param>
        /// <param name="startingIndex">Optional starting index to set as current plane.</param>
        public void Set(TileLayer tileLayer, int column, int row, string fileSystemTilesLocation, int startingIndex)
        {
            this.tileLayer = tileLayer;
            this.tile = tileLayer.Tiles[column, row];
            this.fileSystemLocation = fileSystemTilesLocation;
            imageLoader.Clear();
            images.Clear();
            // The image is cleared and PlaneIndex reset before the new planes are filled, so when
            // PlaneIndex is set afterwards the value is different and the setter always runs for
            // the new tile.
            ImageSource = null;
            PlaneIndex = -1;

            // For a missing or unacquired tile the list stays empty and PlaneIndex stays -1, so
            // nothing is shown or loaded.
            if (null != tile && tile.Acquired)
            {
                // The starting index is clamped into [0, Planes - 1], for example 12 becomes 9
                // when there are 10 planes.
                if (startingIndex < 0)
                {
                    startingIndex = 0;
                }
                else if (startingIndex >= tileLayer.Planes)
                {
                    startingIndex = tileLayer.Planes - 1;
                }

                // Fill list of images
                for (int i = 0; i < tileLayer.Planes; i++)
                {
                    // One null slot per plane keeps the list indexable by plane number; a null
                    // entry marks a plane that is not loaded yet.
                    images.Add(null);
                }

                // Setting the index after the list is filled lets the setter queue loads for this
                // tile.
                PlaneIndex = startingIndex;
            }
        }

        private void UpdateLoaderQueue()
        {
            if ((null != tile) && tile.Acquired
                && PlaneIndex >= 0)
            {
                // Clear all queued tiles - just retrieved a plane index
                // so the stack spacing is visible
                imageLoader.Clear();

                // Queue up the planes around the current on as well
                int indexBase = PlaneIndex;
                if (null == images[indexBase])
                {
                    // Files are always requested for the last time frame, TimeFrames - 1, in the
                    // current channel.
                    var filename = tile.GetImageFilename(CurrentChannelIndex, indexBase, tileLayer.TimeFrames - 1);
                    if (!String.IsNullOrEmpty(filename))
                    {
                        imageLoader.PushToBack(tile.Column, tile.Row, indexBase, Path.Combine(
                            fileSystemLocation, filename));
                    }
                }
                // maxDist is the larger distance to either end of the stack. With 10 planes and
                // index 3, it is max(6, 3) = 6, so the loop queues 4,2,5,1,6,0,7,8,9, nearest
                // planes first, alternating above and below.
                int maxDist = tileLayer.Planes - indexBase - 1;
                if (maxDist < indexBase)
                {
                    maxDist = indexBase;
                }
                for (int i = 0; i < maxDist; i++)
                {
                    int nextIndex = indexBase + i + 1;
                    if (nextIndex < tileLayer.Planes)
                    {
                        if (null == images[nextIndex])
                        {
                            var filename = tile.GetImageFilename(CurrentChannelIndex, nextIndex, tileLayer.TimeFrames - 1);
                            if (!String.IsNullOrEmpty(filename))
                            {
                                imageLoader.PushToBack(tile.Column, tile.Row, nextIndex, Path.Combine(
                                    fileSystemLocation, filename));
                            }
                        }
                    }
                    int prevIndex = indexBase - i - 1;
                    if (prevIndex >= 0)
                    {
                        if (null == images[prevIndex])
                        {
                            var filename = tile.GetImageFilename(CurrentChannelIndex, prevIndex, tileLayer.TimeFrames - 1);
                            if (!String.IsNullOrEmpty(filename))
                            {
                                imageLoader.PushToBack(tile.Column, tile.Row, prevIndex, Path.Combine(
                                    fileSystemLocation, filename));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Index of currently set plane.
        /// </summary>
        /// <remarks>
        /// On accessing this variable, this class will activate loading/queueing process of other images.
        /// </remarks>
        public int PlaneIndex
        {
            get
            {
                return planeIndex;
            }
            set
            {
                // Reassigning the same index does nothing, so neither the image nor the load queue
                // is refreshed.
                if (planeIndex != value)
                {
                    lock (images)
                    {
                        planeIndex = value;
                        UpdateImageSource();
                    }
                    UpdateLoaderQueue();
                }
            }
        }

        /// <summary>
        /// Pixel depth of current image (in bits per pixel).
        /// </summary>
        public int PixelDepth
        {
            get
            {
                return pixelDepth;
            }
            private set
            {
                if (pixelDepth != value)
                {
                    pixelDepth = value;
                    OnPropertyChanged("PixelDepth");
                }
            }
        }

        /// <summary>
        /// Position of the stack in micrometers.
        /// </summary>
        /// <remarks>
        /// The position is relative to the layer.
        /// </remarks>
        public PointF Position
        {
            get
            {
                return position;
            }
            set
            {
                if (position != value)
                {
                    position = value;
                    OnPropertyChanged("Position");
                }
            }
        }

        /// <summary>
        /// Size of the stack in micrometers.
        /// </summary>
        public SizeF Size
        {
            get
            {
                return size;
            }
            set
            {
                if (size != value)
                {
                    size = value;
                    OnPropertyChanged("Size");
                }
            }
        }

        /// <summary>
        /// Currently active BitmapSource.
        /// The property will get updated automatically on changing the PlaneIndex.
        /// </summary>
        public BitmapSource ImageSource
        {
            get
            {
                return imageSource;
            }
            private set
            {
                if (imageSource != value)
                {
                    imageSource = value;
                    OnPropertyChanged("ImageSource");
                }
            }
        }

        private void UpdateImageSource()
        {
            // An out-of-range index, including -1, shows no image rather than throwing.
            if (null != images
                && planeIndex >= 0
                && planeIndex < images.Count)
            {
                this.ImageSource = images[planeIndex];
            }
            else
            {
                this.ImageSource = null;
            }
        }

        /// <summary>
        /// Implement INotifyPropertyChanged interface for ImageSource property.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
