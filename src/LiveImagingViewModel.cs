/*
 * Drives a live microscope camera view: it forwards start and stop requests to a live imaging
 * source, and while that source runs it listens to its frame, focus, gray-range and gamma events.
 * Each frame is marshalled to the UI thread, copied into a WriteableBitmap exposed for binding,
 * and reduced to a 256-bin histogram plus the frame's lowest and highest values. The gray display
 * window is held as fractions from 0 to 1 that are kept ordered, scaled by the current pixel range
 * into GrayMin and GrayMax, and written back to the source; auto-range reloads them from frame
 * extremes. Event subscriptions are added and removed in pairs when the source's running state
 * changes, which also switches the screen layout. Waiting start and stop calls block on one static
 * signal for up to ten seconds.
 */
using System;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Input;using System.Windows.Media;
using System.Windows.Threading;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Logging;
using Rendario.Types;



namespace Rendario.Applications.Perseus.ViewModels
{
    public class LiveImagingViewModel: ViewModelBase
    {
        /// <summary>
        /// Only used as a guard in MoveTo; moves within the image are ignored when no microscope
        /// manager is active.
        /// </summary>
        private readonly IMicroscopeManager microscopeManager;
        /// <summary>
        /// Live imaging source taken from the plugin container; when it is null the start, stop,
        /// step and move methods do nothing and Gamma reads as 1.0.
        /// </summary>
        private readonly ILiveImagingSource source;
        /// <summary>
        /// Used to run frame and focus updates on the thread that created this object.
        /// </summary>
        private readonly Dispatcher dispatcher;
        private readonly ISystemLockService systemLockService;
        private readonly ILayoutService layoutService;
        /// <summary>
        /// Sets the shared signal only when the source reports it has stopped; attached just for
        /// the length of a waiting stop.
        /// </summary>
        private readonly EventHandler<EventArgs<bool>> lockReleased = (o, e) => { if (!e.Data) LockReleasedSignal.Set(); };
        /// <summary>
        /// Sets the shared signal only when the source reports it is running.
        /// </summary>
        private readonly EventHandler<EventArgs<bool>> runningStarted = (o, e) => { if (e.Data) LockReleasedSignal.Set(); };

        public LiveImagingViewModel(Rendario.Applications.Perseus.Interfaces.IPerseusApplication application)
        {
            // Captures the creating thread's dispatcher, so frames and focus changes are later
            // applied on that thread, which also creates the bound bitmap.
            dispatcher = Dispatcher.CurrentDispatcher;
            microscopeManager = application.ActiveMicroscopeManager;
            source = application.PluginContainer.GetService<ILiveImagingSource>();
            systemLockService = application.ServiceContainer.GetService<ISystemLockService>();
            layoutService = application.ServiceContainer.GetService<ILayoutService>();

            // Initial display window before any frame: raw gray values 0 to 32000 are set
            // directly, while the fractions stay 0 until the source's own values are loaded on
            // start.
            GrayMin = 0;
            GrayMax = 32000;
            RangeEnabled = true;
            // Starting depth of 16; the first frame still builds a bitmap because none exists yet.
            PixelDepth = 16;
            SaturationWarningEnabled = true;

            // Only IsRunningChanged stays attached for the object's lifetime; every other source
            // event is attached in StartInternal.
            if (source != null)
            {
                source.IsRunningChanged += source_IsRunningChanged;
            }

            // BeforeClose is reached through the base type; when it fires, live imaging is stopped
            // without waiting.
            ViewModelBase.BeforeClose += (o, e) =>
            {
                StopLiveImaging();
            };
        }


        /// <summary>
        /// Stops live imaging and waits up to ten seconds until it has stopped.
        /// </summary>
        public void StopLiveImagingAndWait()
        {
            StopLiveImaging(true);
        }

        public void StopLiveImaging()
        {
            StopLiveImaging(false);
        }

        /// <summary>
        /// Starts live imaging and waits up to ten seconds for the source to report that it is
        /// running.
        /// </summary>
        public void StartLiveImagingAndWait()
        {
            StartLiveImaging(true);
        }

        public void StartLiveImaging()
        {
            StartLiveImaging(false);
        }

        /// <summary>
        /// Does nothing without a source or when it is already stopped. With wait, the signal is
        /// reset and the handler attached before Stop is called, so a stop event raised during or
        /// right after Stop is not missed.
        /// </summary>
        private void StopLiveImaging(bool wait)
        {
            if (source != null && source.IsRunning)
            {
                if (wait)
                {
                    LockReleasedSignal.Reset();
                    source.IsRunningChanged += lockReleased;
                }

                source.Stop();

                if (wait)
                {
                    // The result of WaitOne is not checked, so after ten seconds the call returns
                    // whether or not the source stopped; the handler is detached either way.
                    LockReleasedSignal.WaitOne(TimeSpan.FromSeconds(10));
                    source.IsRunningChanged -= lockReleased;
                }
            }
        }

        /// <summary>
        /// Mirror of the stop path: skipped without a source or when it already runs, and with wait
        /// it listens for the running notification through runningStarted.
        /// </summary>
        private void StartLiveImaging(bool wait)
        {
            if (source != null && !source.IsRunning)
            {
                if (wait)
                {
                    LockReleasedSignal.Reset();
                    source.IsRunningChanged += runningStarted;
                }

                source.Start();

                if (wait)
                {
                    LockReleasedSignal.WaitOne(TimeSpan.FromSeconds(10));
                    source.IsRunningChanged -= runningStarted;
                }
            }
        }

        /// <summary>
        /// Gamma has no backing field and is read from the source, so a change there only reaches
        /// bindings through this notification.
        /// </summary>
        void source_GammaChanged(object sender, EventArgs<double> e)
        {
            OnPropertyChanged("Gamma");
        }

        void source_DefaultGammaChanged(object sender, EventArgs<double> e)
        {
            OnPropertyChanged("DefaultGamma");
        }

        /// <summary>
        /// Runs on whichever thread raises the source event. Going to running attaches the frame
        /// and setting handlers and switches to the live imaging layout; stopping detaches them and
        /// returns from that layout.
        /// </summary>
        void source_IsRunningChanged(object sender, EventArgs<bool> e)
        {
            if(e.Data == true)
            {
                StartInternal();        
            }
            else
            {
                StopInternal();
            }

            if(e.Data == true)
            {
                layoutService.ProceedToLayout(layoutService.LiveImagingLayout);    
            }
            else
            {
                layoutService.ReturnFromLayout(layoutService.LiveImagingLayout);
            }
            
        }

        /// <summary>
        /// Every handler attached here is detached in StopInternal, so a start followed by a stop
        /// leaves no subscription behind.
        /// </summary>
        private void StartInternal()
        {
            source.NewFrameAvailable += source_NewFrameAvailable;
            source.FocusChanged += source_FocusChanged;
            source.MinPixelFloatChanged += source_PixelFloatChanged;
            source.MaxPixelFloatChanged += source_PixelFloatChanged;
            source.DefaultGammaChanged += source_DefaultGammaChanged;
            source.GammaChanged += source_GammaChanged;
            systemLockService.IsLockedChanged += systemLockService_IsLockedChanged;

            // Loads the source's current window through the setters, which reject values outside 0
            // to 1 and keep min from exceeding max.
            GrayMinFloat = source.MinPixelFloat;
            GrayMaxFloat = source.MaxPixelFloat;

            // Gray values and gamma are announced even if unchanged, so bindings refresh against
            // the running source.
            OnPropertyChanged("GrayMin");
            OnPropertyChanged("GrayMax");
            OnPropertyChanged("DefaultGamma");
            OnPropertyChanged("Gamma");
            CurrentFocus = source.Focus.ToRendarioType();
            // Autofocus is offered only while the system is not locked;
            // systemLockService_IsLockedChanged keeps this in step afterwards.
            AutoFocusEnabled = !systemLockService.IsLocked;
        }

        private void StopInternal()
        {
            // Autofocus is turned off first so the command is disabled as soon as the source
            // stops.
            AutoFocusEnabled = false;
            source.NewFrameAvailable -= source_NewFrameAvailable;
            source.FocusChanged -= source_FocusChanged;
            source.MinPixelFloatChanged -= source_PixelFloatChanged;
            source.MaxPixelFloatChanged -= source_PixelFloatChanged;
            source.DefaultGammaChanged -= source_DefaultGammaChanged;
            source.GammaChanged -= source_GammaChanged;
            systemLockService.IsLockedChanged -= systemLockService_IsLockedChanged;
        }

        void systemLockService_IsLockedChanged(object sender, EventArgs e)
        {
            AutoFocusEnabled = !systemLockService.IsLocked;
        }

        /// <summary>
        /// Shared by the min and max change events; both fractions are reread each time. The
        /// setters only write to the source when the value differs, so this does not echo the
        /// change back.
        /// </summary>
        void source_PixelFloatChanged(object sender, EventArgs<double> e)
        {
            GrayMinFloat = source.MinPixelFloat;
            GrayMaxFloat = source.MaxPixelFloat;
        }

        void source_FocusChanged(object sender, EventArgs<Rendario.Applications.Perseus.Base.Types.Length> e)
        {
            // Focus changes are converted and applied on the dispatcher thread with a blocking
            // Invoke, because CurrentFocus raises property change for the UI.
            dispatcher.Invoke(new Action<Rendario.Types.Length>(UpdateFocus), e.Data.ToRendarioType());
        }

        private void UpdateFocus(Rendario.Types.Length focus)
        {
            CurrentFocus = focus;
        }

        void source_NewFrameAvailable(object sender, NewFrameAvailableEventArgs e)
        {
            // Waits up to one second for the call to start at Send priority; once started it
            // completes before Invoke returns, so the frame buffer in the event args is copied
            // before this handler returns.
            dispatcher.Invoke(DispatcherPriority.Send, TimeSpan.FromSeconds(1), new Action<NewFrameAvailableEventArgs>(UpdateImage), e);      
        }

        /// <summary>
        /// Runs on the dispatcher thread. It updates the pixel range and scaled gray limits, makes
        /// the bitmap match the frame, copies pixels and histogram, applies auto-range and
        /// publishes the histogram. Any exception, including an unsupported depth, is logged and
        /// that frame is dropped.
        /// </summary>
        private void UpdateImage(NewFrameAvailableEventArgs e)
        {
            try
            {             
                // A range of 0 or less keeps the previous range. Example: range 4095 with
                // GrayMinFloat 0.25 gives GrayMin 1024 (1023.75 rounded).
                if(e.PixelRangeMax > 0)
                {
                    PixelRangeMax = e.PixelRangeMax;
                    GrayMin = Convert.ToUInt16(grayMinFloat * pixelRangeMax);
                    GrayMax = Convert.ToUInt16(grayMaxFloat * pixelRangeMax);
                }

                PixelFormat format;
                BitmapPalette palette;

                // The bitmap is rebuilt only when there is none yet or the frame's width, height
                // or bit depth differ from the current one; otherwise the same bitmap is
                // overwritten.
                if (liveImageSource == null || liveImageSource.PixelWidth != e.PixelSize.Width || liveImageSource.PixelHeight != e.PixelSize.Height || e.PixelDepth != this.PixelDepth)
                {
                    if (e.PixelDepth == 16)
                    {
                        // A 16-bit frame goes into a four-byte Bgra32 pixel; CopyNewFrame16 writes
                        // two ushorts per pixel to fill it.
                        format = PixelFormats.Bgra32;
                        palette = null;
                    }
                    else if(e.PixelDepth == 8)
                    {
                        format = PixelFormats.Gray8;
                        palette = null;
                    }
                    else
                    {
                        // Caught below and logged, so frames of other depths are skipped rather
                        // than shown.
                        throw new NotSupportedException("Only Gray16 or Gray8 is supported for live imaging.");
                    }

                    // Assigned through the property so the view is told about the new bitmap; 96
                    // dpi in both directions.
                    LiveImageSource = new WriteableBitmap(e.PixelSize.Width, e.PixelSize.Height, 96, 96, format, palette);
                    PixelDepth = e.PixelDepth;
                }

                // The back buffer is written only between Lock and Unlock; the copy methods rely
                // on the bitmap already matching the frame size and depth.
                liveImageSource.Lock();  
                
                Histogram newHistogram;
                if(e.PixelDepth == 16)
                {
                    newHistogram = CopyNewFrame16(e);
                }
                else
                {
                    newHistogram = CopyNewFrame8(e);
                }

                // autoRangeOnce is set by AutoRangeCommand and cleared below after one frame;
                // autoRangeEnabled applies to every frame until a user-typed value turns it off.
                if(autoRangeOnce || autoRangeEnabled)
                {
                    // Converts the frame extremes to fractions, e.g. min 100 and max 3000 with
                    // range 4095 give about 0.024 and 0.733; pixels above the range count as 1.
                    // The values are assigned through the setters, so they also reach the source.
                    GrayMinFloat = Math.Min(1.0, newHistogram.PixelMin / PixelRangeMax);
                    // Min is set first: if the new min lies above the old max, the min setter
                    // lifts max to match before this line sets the real max.
                    GrayMaxFloat = Math.Min(1.0, newHistogram.PixelMax / PixelRangeMax);
                    autoRangeOnce = false;
                }

                // Marks the whole frame as changed so the complete image is redrawn after Unlock.
                liveImageSource.AddDirtyRect(new System.Windows.Int32Rect(0, 0, e.PixelSize.Width, e.PixelSize.Height));
                liveImageSource.Unlock();

                // Published after Unlock, once the bitmap has been released.
                Histogram = newHistogram;
            }
            catch(Exception ex)
            {
                Log.WriteException("Exception in UpdateImage", "InternalError", "LiveImagingViewModel", ex);
            }
        }

        /// <summary>
        /// Copies a 16-bit frame into the locked back buffer row by row and, in the same pass,
        /// tracks the lowest and highest raw values and counts each pixel into one of 256 bins
        /// scaled by pixelRangeMax.
        /// </summary>
        private unsafe Histogram CopyNewFrame16(NewFrameAvailableEventArgs e)
        {            
            int width = e.PixelSize.Width;
            int height = e.PixelSize.Height;

            IntPtr newImageBuffer = e.Buffer;
            // The source stride is in bytes; halving it gives the row step in ushorts to match the
            // pointer arithmetic below.
            int newImageStride = e.Stride / 2;
            int destinationStride = liveImageSource.BackBufferStride;

            // Starting at the opposite extremes lets the first pixel replace both; for an empty
            // frame min stays 65535 and max 0.
            ushort minValue = ushort.MaxValue;  
            ushort maxValue = ushort.MinValue;

            long[] histogramArray = new long[256];

            ushort* destinationPtr = (ushort*)(liveImageSource.BackBuffer.ToPointer());

            ushort* sourcePtr = (ushort*)(newImageBuffer.ToPointer());

            for (int h = 0; h < height; h++)
            {
                ushort* currentSourcePtr = sourcePtr + newImageStride * h;
                // Destination rows are stepped by the bitmap's own stride, which may differ from
                // the frame's.
                ushort* currentDestinationPtr = destinationPtr + (destinationStride / 2) * h;

                for (int w = 0; w < width; w++)
                {
                    ushort gray = *currentSourcePtr;

                    // Save the new image
                    *currentDestinationPtr = gray;

                    // Min and Max
                    if(gray < minValue)
                    {
                        minValue = gray;
                    }

                    if(gray > maxValue)
                    {
                        maxValue = gray;
                    }

                    // Fill the Histogram
                    int index = Convert.ToInt16((gray / pixelRangeMax) * 255.0);

                    // The bin is the gray value scaled to 0 to 255 and rounded: with range 4095,
                    // gray 2048 gives 127.53, so bin 128. Values above the range give an index
                    // past 255 and are not counted.
                    if(index >= 0 && index < 256)   // Sanity Check
                    {
                        histogramArray[index]++;
                    }

                    // Each destination pixel is four bytes: the gray value fills the first two and
                    // the next two are set to all ones, so the pointer advances twice per source
                    // pixel.
                    currentDestinationPtr++;
                    *currentDestinationPtr = ushort.MaxValue;
                    currentSourcePtr++;
                    currentDestinationPtr++;
                }
            }

            // Bins are relative to pixelRangeMax, while the extremes are raw gray values.
            return new Histogram(histogramArray, 0 /*pixelMin*/, e.PixelRangeMax, minValue, maxValue);
        }

        /// <summary>
        /// Same pass as CopyNewFrame16 for 8-bit frames: one byte per pixel in both buffers, and
        /// each gray value is its own bin, so no scaling or range check is needed.
        /// </summary>
        private unsafe Histogram CopyNewFrame8(NewFrameAvailableEventArgs e)
        {
            int width = e.PixelSize.Width;
            int height = e.PixelSize.Height;

            IntPtr newImageBuffer = e.Buffer;
            // Used unchanged because these pointers step by single bytes.
            int newImageStride = e.Stride;
            int destinationStride = liveImageSource.BackBufferStride;

            ushort minValue = ushort.MaxValue;
            ushort maxValue = ushort.MinValue;

            long[] histogramArray = new long[256];

            byte* destinationPtr = (byte*)(liveImageSource.BackBuffer.ToPointer());

            byte* sourcePtr = (byte*)(newImageBuffer.ToPointer());

            for (int h = 0; h < height; h++)
            {
                byte* currentSourcePtr = sourcePtr + newImageStride * h;
                byte* currentDestinationPtr = destinationPtr + destinationStride * h;

                for (int w = 0; w < width; w++)
                {
                    byte gray = *currentSourcePtr;

                    // Save the new image
                    *currentDestinationPtr = gray;

                    // Fill the Histogram
                    histogramArray[gray]++;

                    // Min and Max
                    if(gray < minValue)
                    {
                        minValue = gray;
                    }

                    if(gray > maxValue)
                    {
                        maxValue = gray;
                    }

                    currentSourcePtr++;
                    currentDestinationPtr++;
                }
            }

            return new Histogram(histogramArray, 0, e.PixelRangeMax, minValue, maxValue);
        }

        /// <summary>
        /// Latest frame histogram, replaced once per displayed frame.
        /// </summary>
        public Histogram Histogram
        {
            get { return histogram; }
            set
            {
                if (histogram != value)
                {
                    histogram = value;
                    OnPropertyChanged("Histogram");
                }
            }
        }
        

        /// <summary>
        /// Created on first access and then reused; the other commands below follow the same
        /// pattern.
        /// </summary>
        public ICommand AutoFocusCommand
        {
            get
            {
                if (autoFocusCommand == null)
                    autoFocusCommand = new RelayCommand(param => this.AutoFocus());
                return autoFocusCommand;
            }
        }
        Histogram histogram;
        ICommand autoFocusCommand;

        public bool AutoFocusEnabled
        {
            get { return autoFocusEnabled; }
            set
            {
                if (autoFocusEnabled != value)
                {
                    autoFocusEnabled = value;
                    OnPropertyChanged("AutoFocusEnabled");
                }
            }
        }
        bool autoFocusEnabled;

        /// <summary>
        /// AutoFocusEnabled is true only while the source runs and the system is unlocked, but this
        /// call itself does not check either.
        /// </summary>
        private void AutoFocus()
        {
            source.AutoFocus();
        }

        /// <summary>
        /// Bitmap the frames are copied into; replaced only when frame size or depth changes.
        /// </summary>
        public WriteableBitmap LiveImageSource
        {
            get { return liveImageSource; }
            set
            {
                if (liveImageSource != value)
                {
                    liveImageSource = value;
                    OnPropertyChanged("LiveImageSource");
                }
            }
        }
        WriteableBitmap liveImageSource;

        public bool RangeEnabled
        {
            get { return rangeEnabled; }
            set
            {
                if (rangeEnabled != value)
                {
                    rangeEnabled = value;
                    OnPropertyChanged("RangeEnabled");
                }
            }
        }
        bool rangeEnabled;

        public ICommand MoveToCommand
        {
            get
            {
                if (moveToCommand == null)
                    moveToCommand = new RelayCommand(param => this.MoveTo(param));
                return moveToCommand;
            }
        }
        ICommand moveToCommand;

        /// <summary>
        /// Takes a System.Windows.Point from the command parameter and truncates it to whole
        /// pixels, so (12.7, 3.2) becomes (12, 3). Ignored while locked or with no manager or
        /// source; a parameter of another type throws InvalidCastException.
        /// </summary>
        private void MoveTo(object param)
        {
            if (microscopeManager != null && source != null && !systemLockService.IsLocked)
            {
                Point p = (Point) param;
                source.MoveWithinImage(new System.Drawing.Point((int)p.X, (int)p.Y));
            }
        }

        public ICommand AutoRangeCommand
        {
            get
            {
                if (autoRangeCommand == null)
                    autoRangeCommand = new RelayCommand(param => this.AutoRangeOnce());
                return autoRangeCommand;
            }
        }
        ICommand autoRangeCommand;

        /// <summary>
        /// Only sets a flag; the next frame handled by UpdateImage does the auto-range and clears
        /// it.
        /// </summary>
        private void AutoRangeOnce()
        {
            autoRangeOnce = true;
        }

        public bool AutoRangeEnabled
        {
            get { return autoRangeEnabled; }
            set
            {
                if (autoRangeEnabled != value)
                {
                    autoRangeEnabled = value;
                    OnPropertyChanged("AutoRangeEnabled");
                }
            }
        }
        /// <summary>
        /// Auto-range is on from the start and is turned off when the user types a min or max.
        /// </summary>
        bool autoRangeEnabled = true;
        bool autoRangeOnce;


        public bool ParametricHistogram
        {
            get { return parametricHistogram; }
            set
            {
                if (parametricHistogram != value)
                {
                    parametricHistogram = value;
                    OnPropertyChanged("ParametricHistogram");
                }
            }
        }
        bool parametricHistogram;

        public ICommand StepFocusUpCommand
        {
            get
            {
                if (stepFocusUpCommand == null)
                    stepFocusUpCommand = new RelayCommand(param => this.StepFocusUp());
                return stepFocusUpCommand;
            }
        }
        ICommand stepFocusUpCommand;

        /// <summary>
        /// Ignored unless the source is running, as is StepFocusDown.
        /// </summary>
        private void StepFocusUp()
        {
            if (source != null && source.IsRunning)
            {
                source.StepFocusUp();
            }
        }

        public ICommand StepFocusDownCommand
        {
            get
            {
                if (stepFocusDownCommand == null)
                    stepFocusDownCommand = new RelayCommand(param => this.StepFocusDown());
                return stepFocusDownCommand;
            }
        }
        ICommand stepFocusDownCommand;

        private void StepFocusDown()
        {
            if (source != null && source.IsRunning)
            {
                source.StepFocusDown();
            }
        }
        
        /// <summary>
        /// Full scale of raw gray values, 65535 until a frame reports a positive range; used to
        /// scale fractions into GrayMin and GrayMax and to bin 16-bit pixels.
        /// </summary>
        public double PixelRangeMax
        {
            get { return pixelRangeMax; }

            set
            {
                if (pixelRangeMax != value)
                {
                    pixelRangeMax = value;
                    OnPropertyChanged("PixelRangeMax");
                }
            }
        }
        double pixelRangeMax = ushort.MaxValue;

        public ushort GrayMax
        {
            get { return grayMax; }
            private set
            {
                if (grayMax != value)
                {
                    grayMax = value;
                    OnPropertyChanged("GrayMax");
                }
            }
        }
        ushort grayMax;

        /// <summary>
        /// Upper display limit as a fraction of PixelRangeMax.
        /// </summary>
        public double GrayMaxFloat
        {
            get { return grayMaxFloat; }
            set
            {
                if(grayMaxFloat != value)
                {
                    // Values outside 0 to 1 throw, including those read from the source in
                    // StartInternal and source_PixelFloatChanged.
                    if(value > 1.0 || value < 0.0)
                    {
                        throw new ArgumentOutOfRangeException();
                    }

                    grayMaxFloat = value;
                    // Rounded to the nearest whole gray value: 0.5 with range 4095 gives 2047.5,
                    // which rounds to the even 2048.
                    GrayMax = Convert.ToUInt16(grayMaxFloat * pixelRangeMax);

                    // Keeps min from exceeding max by lowering it; that setter then finds min
                    // equal to max and does not call back here.
                    if(grayMinFloat > grayMaxFloat)
                        GrayMinFloat = grayMaxFloat;

                    // Written only when it differs, so a value that came from the source is not
                    // sent back to it.
                    if (source != null && grayMaxFloat != source.MaxPixelFloat)
                        source.MaxPixelFloat = grayMaxFloat;

                    OnPropertyChanged("GrayMaxFloat");
                    // The user-set property shares this backing field, so it is notified too.
                    OnPropertyChanged("GrayMaxFloatUserSet");
                }
            }

        }
        double grayMaxFloat;

        /// <summary>
        /// For setting gray max via textbox in GUI.
        /// </summary>
        public double GrayMaxFloatUserSet
        {
            get { return grayMaxFloat; }
            set
            {
                // Turns auto-range off first; otherwise the next frame would overwrite the typed
                // value.
                AutoRangeEnabled = false;
                GrayMaxFloat = value;
            }
        }

        public ushort GrayMin
        {
            get { return grayMin; }
            private set
            {
                if (grayMin != value)
                {
                    grayMin = value;
                    OnPropertyChanged("GrayMin");
                }
            }
        }
        ushort grayMin;

        public double GrayMinFloat
        {
            get { return grayMinFloat; }
            set
            {
                if (grayMinFloat != value)
                {
                    if (value > 1.0 || value < 0.0)
                    {
                        throw new ArgumentOutOfRangeException();
                    }

                    grayMinFloat = value;
                    GrayMin = Convert.ToUInt16(grayMinFloat * pixelRangeMax);

                    // Lifts max to match when min passes it; the max setter then finds them equal
                    // and does not come back here.
                    if (grayMinFloat > grayMaxFloat)
                        GrayMaxFloat = grayMinFloat;

                    // As with the max, the source is only written when its value differs.
                    if (source != null && grayMinFloat != source.MinPixelFloat)
                        source.MinPixelFloat = grayMinFloat;

                    OnPropertyChanged("GrayMinFloat");
                    OnPropertyChanged("GrayMinFloatUserSet");
                }
            }            
        }
        double grayMinFloat;

        /// <summary>
        /// For setting gray min via textbox in GUI.
        /// </summary>
        public double GrayMinFloatUserSet
        {
            get { return grayMinFloat; }
            set
            {
                // Same as GrayMaxFloatUserSet: auto-range off, then the range-checked setter.
                AutoRangeEnabled = false;
                GrayMinFloat = value;
            }
        }

        /// <summary>
        /// Set on the dispatcher thread from focus events and once in StartInternal; an equal value
        /// raises no notification.
        /// </summary>
        public Rendario.Types.Length CurrentFocus
        {
            get { return currentFocus; }
            set
            {
                if (currentFocus != value)
                {
                    currentFocus = value;
                    OnPropertyChanged("CurrentFocus");
                }
            }
        }
        Rendario.Types.Length currentFocus;

        /// <summary>
        /// Bit depth of the current bitmap, 8 or 16; UpdateImage compares each frame against it to
        /// decide whether to rebuild.
        /// </summary>
        public int PixelDepth
        {
            get { return pixelDepth; }
            set
            {
                if (pixelDepth != value)
                {
                    pixelDepth = value;
                    OnPropertyChanged("PixelDepth");
                }
            }
        }
        int pixelDepth;

        public string StatusString
        {
            get { return statusString; }
            set
            {
                if (statusString != value)
                {
                    statusString = value;
                    OnPropertyChanged("StatusString");
                }
            }
        }
        string statusString;


        public bool SaturationWarningEnabled
        {
            get { return saturationWarningEnabled; }
            set
            {
                if (saturationWarningEnabled != value)
                {
                    saturationWarningEnabled = value;
                    OnPropertyChanged("SaturationWarningEnabled");
                }
            }
        }
        bool saturationWarningEnabled;

        /// <summary>
        /// Reads and writes go straight to the source; without a source it reads 1.0 and writes are
        /// dropped. The setter raises no notification itself; source_GammaChanged does so while
        /// running.
        /// </summary>
        public double Gamma
        {
            get
            {
                return (source != null) ? source.Gamma : 1.0;
            }
            set
            {
                if (source != null)
                {
                    source.Gamma = value;
                }
            }
        }


        public double DefaultGamma
        {
            get
            {
                return (source != null) ? source.DefaultGamma : 1.0;
            }
        }
        

        /// <summary>
        /// One static signal shared by every instance and by both waiting paths; as an
        /// AutoResetEvent it clears itself when it releases a waiting thread, and each wait resets
        /// it before use.
        /// </summary>
        private static readonly AutoResetEvent LockReleasedSignal = new AutoResetEvent(false);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static extern void CopyMemory(IntPtr destination, IntPtr source, uint length);
    }
}
