using System.Timers;


using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class ToolTipViewModel : ViewModelBase
    {
        /// <summary>
        /// Milliseconds: the tooltip appears 400 ms after the hit layer changes and is hidden 3000
        /// ms after the change, so it stays visible for about 2.6 s.
        /// </summary>
        private const int showTime = 400;
        private const int fadeTime = 3000;
        private Timer showTimer;
        private Timer fadeTimer;

        private IVisibleLayer hitLayer;
        private bool toolTipVisible;

        private ViewModelBase tooltipContent;
        
        /// <summary>
        /// Construct a new instance of the <see cref="ToolTipViewModel"/>.
        /// </summary>
        /// <param name="layer">
        /// An <see cref="IVisibleLayer"/> that is be the model associated with this
        /// view model.
        /// </param>
        public ToolTipViewModel(IVisibleLayer layer)
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread; the handlers hand
            // their ToolTipVisible changes to the UI thread, where HitLayer is set.
            fadeTimer = new Timer(fadeTime);
            // One-shot timers; each hit layer change restarts them, so only the latest change
            // shows and fades the tooltip.
            fadeTimer.AutoReset = false;
            fadeTimer.Elapsed += new ElapsedEventHandler(fadeTimer_Elapsed);

            showTimer = new Timer(showTime);
            showTimer.AutoReset = false;
            showTimer.Elapsed += new ElapsedEventHandler(showTimer_Elapsed);
            
            HitLayer = layer;
        }

        /// <summary>
        /// Perform the delayed initial display of the tootlip for
        /// the hit layer.
        /// </summary>
        /// <param name="sender">
        /// Standard parameter indicating the event sender.
        /// </param>
        /// <param name="e">
        /// Standard parameter indicating the event arguments.
        /// </param>
        private void showTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Layers without tooltip content never make the tooltip visible, even though the
            // timers still run. A call that a HitLayer change overtook finds the timer restarted
            // and leaves the new layer to its own delay.
            Synchronize(() => { if (!showTimer.Enabled) ToolTipVisible = (ToolTipContent != null); });
        }
        
        /// <summary>
        /// Dismiss the tooltip after a fixed period.
        /// </summary>
        /// <param name="sender">
        /// Standard parameter indicating the event sender.
        /// </param>
        /// <param name="e">
        /// Standard parameter indicating the event arguments.
        /// </param>
        private void fadeTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Synchronize(() => ToolTipVisible = false);
        }
        
        /// <summary>
        /// Get or set the hit layer associated with this tool tip.
        /// </summary>
        public IVisibleLayer HitLayer
        {
            get { return hitLayer; }
            set
            {
                if (hitLayer != value)
                {
                    // Hiding first means a tooltip for the previous layer is not left showing
                    // while the new one waits for its show delay.
                    hitLayer = value;
                    
                    // Dismiss if currently showing in case it should
                    // disappear to reflect the new hit layer.
                    ToolTipVisible = false;
                    
                    // Create the tooltip content for the hit layer. If this
                    // layer does not support tooltips it will be null, otherwise
                    // it will return a content object.
                    if (HitLayer is AnnotationLayer)
                    {
                        ToolTipContent = new AnnotationToolTipViewModel(HitLayer as AnnotationLayer);
                    }
                    else
                    {
                        ToolTipContent = null;
                    }
                    
                    // Restart the timers so that the new details will appear.
                    showTimer.Stop();
                    // Stop then Start resets the elapsed count, so moving between layers within
                    // 400 ms keeps postponing the tooltip.
                    showTimer.Start();
                    fadeTimer.Stop();
                    fadeTimer.Start();
                }
            }
        }
        
        /// <summary>
        /// Get or set the hit layer(s) associated with this tool tip.
        /// This mutator is used by external tools to set the hit layers.
        /// The first non-graphical layer is used as the hit layer.
        /// </summary>
        public System.Collections.Generic.IList<IVisibleLayer> HitLayers
        {
            set
            {
                if (value != null)
                {
                    foreach (IVisibleLayer layer in value)
                    {
                        // Exclude graphical layers that should not initiate
                        // a tooltip.
                        if (!(layer is HolderOutlineLayer) && !(layer is HolderFiducialLayer))
                        {
                            HitLayer = layer;
                            // Returning here keeps the fallback below from clearing the layer just
                            // chosen.
                            return;
                        }
                    }
                }
                
                // Clear the tooltip.
                HitLayer = null;
            }
        }
        
        /// <summary>
        /// Get or set whether the tooltip for the <see cref="HitLayer"/> is visible.
        /// </summary>
        public bool ToolTipVisible
        {
            get
            {
                return toolTipVisible;
            }
            set
            {
                if (toolTipVisible != value)
                {
                    toolTipVisible = value;

                    OnPropertyChanged("ToolTipVisible");
                }
            }
        }
        
        /// <summary>
        /// Get or set a view model that represents the information
        /// that is to be displayed in the tooltip.
        /// </summary>
        public ViewModelBase ToolTipContent
        {
            get { return tooltipContent; }
            private set
            {
                // Unlike the other setters this one notifies even when the value is unchanged.
                tooltipContent = value;
                
                OnPropertyChanged("ToolTipContent");
            }
        }
    }
}
