/*
 * Holds four fixed layouts, each mapped to a bit mask of panels, plus the mask of panels now shown
 * and a list of layouts to go back to. ProceedToLayout and ReturnFromLayout update that list under
 * a lock and then call Show, which replaces the shown mask with the layout's mask and raises
 * PropertyChanged for the layout, for CanChangeProject and for only those panel properties whose
 * bits differ. The per-panel Visibility properties read and write single bits of the same mask, so
 * bindings follow both layout changes and single switches.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>
    /// The main window's layouts and the panels each one shows. Entering a layout remembers the one
    /// shown before; returning from it shows that one again. The panel states are kept as bits
    /// (no WPF type in a field) and exposed as <see cref="Visibility"/> for binding; a panel can
    /// also be switched on its own until the next layout change.
    /// </summary>
    public class LayoutService : ILayoutService
    {
        /// <summary>
        /// Each member is one bit, and its name followed by "Visibility" must equal its property's
        /// name, because RaisePanels builds the notified names that way.
        /// </summary>
        [System.Flags]
        private enum Panel
        {
            None = 0,
            MainViewer = 1 << 0,
            MiniViewer = 1 << 1,
            RangeEditPanel = 1 << 2,
            JobControl = 1 << 3,
            AlignmentSplitter = 1 << 4,
            AlignmentViewer = 1 << 5,
            GlobalAlignmentViewer = 1 << 6,
            FineAlignmentControls = 1 << 7,
            LiveImaging = 1 << 8,
            ManualStitchAlignment = 1 << 9,
            HolderAlignmentPane = 1 << 10,
            MainControls = 1 << 11,
            MicroscopePanel = 1 << 12,
            ZStackViewer = 1 << 13,
            PluginPanel = 1 << 14,
        }

        private const Panel MainPanels = Panel.MainViewer | Panel.MiniViewer | Panel.JobControl | Panel.MainControls | Panel.MicroscopePanel | Panel.PluginPanel;

        /// <summary>
        /// Keys are the layout objects themselves; WindowLayout does not override equality, so a
        /// layout with the same name made elsewhere is not found.
        /// </summary>
        private readonly Dictionary<WindowLayout, Panel> layoutPanels = new Dictionary<WindowLayout, Panel>();
        /// <summary>
        /// Holds layouts to return to, most recent last; proceeding removes the target and appends
        /// the current layout and returning pops the last, so the list holds no duplicates and
        /// never the shown layout.
        /// </summary>
        private readonly List<WindowLayout> previous = new List<WindowLayout>();
        private readonly object sync = new object();
        private Panel shown;
        private bool mainControlsIsExpanded = true;
        private bool microscopePanelIsExpanded = true;

        public LayoutService()
        {
            MainLayout = Add("Main", MainPanels);
            FineAlignmentLayout = Add("Fine alignment", Panel.MainViewer | Panel.AlignmentSplitter | Panel.AlignmentViewer | Panel.FineAlignmentControls | Panel.MainControls);
            ZStackViewerLayout = Add("Z-stack viewer", Panel.ZStackViewer | Panel.MainControls | Panel.MicroscopePanel);
            LiveImagingLayout = Add("Live imaging", Panel.MainViewer | Panel.LiveImaging | Panel.MainControls | Panel.MicroscopePanel);
            ActualLayout = MainLayout;
            // This matches MainLayout's mask; no notifications are raised during construction.
            shown = MainPanels;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public WindowLayout ActualLayout { get; private set; }
        public WindowLayout MainLayout { get; }
        public WindowLayout FineAlignmentLayout { get; }
        public WindowLayout ZStackViewerLayout { get; }
        public WindowLayout LiveImagingLayout { get; }

        /// <summary>The project may only change while the main layout is shown.</summary>
        public bool CanChangeProject => ActualLayout == MainLayout;

        /// <summary>Shows <paramref name="layout"/>, remembering the layout shown now. Entering the shown layout again does nothing.</summary>
        public void ProceedToLayout(WindowLayout layout)
        {
            lock (sync)
            {
                // A null, already shown or foreign layout is ignored and leaves the history
                // untouched.
                if (layout == null || layout == ActualLayout || !layoutPanels.ContainsKey(layout))
                    return;
                // Removing the target first keeps cycles short: Main, Fine alignment, Z-stack,
                // then Main again leaves [Fine alignment, Z-stack] rather than listing Main twice.
                previous.Remove(layout);
                previous.Add(ActualLayout);
            }
            Show(layout);
        }

        /// <summary>
        /// Leaves <paramref name="layout"/>: when it is shown, the layout shown before it comes
        /// back; when it lies under another entered layout, it is only forgotten.
        /// </summary>
        public void ReturnFromLayout(WindowLayout layout)
        {
            WindowLayout back;
            lock (sync)
            {
                // Leaving a layout that is not shown only drops it: with [Main, Fine alignment]
                // under Z-stack, leaving Fine alignment makes a later return from Z-stack go
                // straight to Main.
                if (layout != ActualLayout)
                {
                    previous.Remove(layout);
                    return;
                }
                // There is nothing to go back to, as at start with the main layout shown.
                if (previous.Count == 0)
                    return;
                back = previous[previous.Count - 1];
                previous.RemoveAt(previous.Count - 1);
            }
            Show(back);
        }

        /// <summary>
        /// Any value other than Visible, Hidden included, clears the bit and the getter then
        /// reports Collapsed; such a switch lasts only until the next Show replaces the mask.
        /// </summary>
        public Visibility MainViewerVisibility { get { return Get(Panel.MainViewer); } set { Set(Panel.MainViewer, value); } }
        public Visibility MiniViewerVisibility { get { return Get(Panel.MiniViewer); } set { Set(Panel.MiniViewer, value); } }
        public Visibility RangeEditPanelVisibility { get { return Get(Panel.RangeEditPanel); } set { Set(Panel.RangeEditPanel, value); } }
        public Visibility JobControlVisibility { get { return Get(Panel.JobControl); } set { Set(Panel.JobControl, value); } }
        public Visibility AlignmentSplitterVisibility { get { return Get(Panel.AlignmentSplitter); } set { Set(Panel.AlignmentSplitter, value); } }
        public Visibility AlignmentViewerVisibility { get { return Get(Panel.AlignmentViewer); } set { Set(Panel.AlignmentViewer, value); } }
        public Visibility GlobalAlignmentViewerVisibility { get { return Get(Panel.GlobalAlignmentViewer); } set { Set(Panel.GlobalAlignmentViewer, value); } }
        public Visibility FineAlignmentControlsVisibility { get { return Get(Panel.FineAlignmentControls); } set { Set(Panel.FineAlignmentControls, value); } }
        public Visibility LiveImagingVisibility { get { return Get(Panel.LiveImaging); } set { Set(Panel.LiveImaging, value); } }
        public Visibility ManualStitchAlignmentVisibility { get { return Get(Panel.ManualStitchAlignment); } set { Set(Panel.ManualStitchAlignment, value); } }
        public Visibility HolderAlignmentPaneVisibility { get { return Get(Panel.HolderAlignmentPane); } set { Set(Panel.HolderAlignmentPane, value); } }
        public Visibility MainControlsVisibility { get { return Get(Panel.MainControls); } set { Set(Panel.MainControls, value); } }
        public Visibility MicroscopePanelVisibility { get { return Get(Panel.MicroscopePanel); } set { Set(Panel.MicroscopePanel, value); } }
        public Visibility ZStackViewerVisibility { get { return Get(Panel.ZStackViewer); } set { Set(Panel.ZStackViewer, value); } }
        public Visibility PluginPanelVisibility { get { return Get(Panel.PluginPanel); } set { Set(Panel.PluginPanel, value); } }

        /// <summary>
        /// Expansion states are separate from the layouts and Show leaves them untouched.
        /// </summary>
        public bool MainControlsIsExpanded
        {
            get { return mainControlsIsExpanded; }
            set { if (mainControlsIsExpanded != value) { mainControlsIsExpanded = value; OnPropertyChanged(nameof(MainControlsIsExpanded)); } }
        }

        public bool MicroscopePanelIsExpanded
        {
            get { return microscopePanelIsExpanded; }
            set { if (microscopePanelIsExpanded != value) { microscopePanelIsExpanded = value; OnPropertyChanged(nameof(MicroscopePanelIsExpanded)); } }
        }

        private WindowLayout Add(string name, Panel panels)
        {
            var layout = new WindowLayout(name);
            layoutPanels.Add(layout, panels);
            return layout;
        }

        private void Show(WindowLayout layout)
        {
            Panel before = shown;
            // The layout must be a key of layoutPanels: ProceedToLayout checks this, and
            // ReturnFromLayout takes it from the history, which holds only layouts shown before.
            ActualLayout = layout;
            // The range edit panel is opened and closed by its own requests, not by layouts.
            shown = layoutPanels[layout] | (before & Panel.RangeEditPanel);
            OnPropertyChanged(nameof(ActualLayout));
            OnPropertyChanged(nameof(CanChangeProject));
            // Only differing bits are notified: Main to Fine alignment flips MiniViewer,
            // JobControl, MicroscopePanel, PluginPanel, AlignmentSplitter, AlignmentViewer and
            // FineAlignmentControls, while MainViewer and MainControls raise nothing.
            RaisePanels(before ^ shown);
        }

        private Visibility Get(Panel panel)
        {
            return (shown & panel) != 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Set(Panel panel, Visibility value)
        {
            Panel before = shown;
            // Setting a panel to the state it already has changes no bit, so the XOR is zero and
            // no event is raised.
            shown = value == Visibility.Visible ? shown | panel : shown & ~panel;
            RaisePanels(before ^ shown);
        }

        private void RaisePanels(Panel changed)
        {
            // Enum.GetValues lists only the single-bit members, because MainPanels is a constant
            // outside the enum; None is skipped since it has no bit.
            foreach (Panel p in System.Enum.GetValues(typeof(Panel)).Cast<Panel>().Where(p => p != Panel.None && (changed & p) != 0))
                OnPropertyChanged(p + "Visibility");
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
