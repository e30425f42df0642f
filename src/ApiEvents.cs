/*
 * Defines the event argument and result types that carry requests and answers between view models
 * and the views or handlers that act on them. They cover global, layer and tile alignment,
 * restarting, file, directory, color and string prompts, messages, custom dialogs, new tile
 * layers, screenshots, fiducials, saving a selection, duplicating a project and plugin panels.
 * Types whose properties have private setters are fixed by their constructors and describe a
 * request or an outcome. Types with public setters act as two-way envelopes: the raiser fills the
 * inputs, and the handler writes fields such as Result or the selected values back into the same
 * object for the raiser to read once the event returns.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Rendario.Applications.Perseus.Project;


namespace Rendario.Applications.Perseus.ViewModels
{
    /// <summary>
    /// Constructors chain toward the three-argument overload that takes a count. The parameterless
    /// one passes null layers and 2 points, and SetProjectAlignStatus falls back to true wherever
    /// it is not given.
    /// </summary>
    public class GlobalAlignmentEventArgs : EventArgs
    {
        /// <summary>
        /// The list of Layers to apply the alignment done by the alignment pane.
        /// </summary>
        public IList<ILayer> Layers { get; private set; }

        /// <summary>
        /// The number of alignment points to be completed.
        /// </summary>
        public int NumAlignmentPoints { get; private set; }

        /// <summary>
        /// NumAlignmentPoints is read from points.Count, so points must not be null. For example, a
        /// list of three mappings gives NumAlignmentPoints 3.
        /// </summary>
        public GlobalAlignmentEventArgs(IList<ILayer> layers, IList<PointMapping> points, bool setProjectAlignStatus = true)
        {
            // Only the two constructors that take a list assign Points. After any other
            // constructor Points is null, so a consumer should check it and rely on
            // NumAlignmentPoints instead.
            Points = points;
            NumAlignmentPoints = points.Count;
            Layers = layers;
            SetProjectAlignStatus = setProjectAlignStatus;
        }

        /// <summary>
        /// Constructor that sets the layers and the number of alignment points.
        /// </summary>
        public GlobalAlignmentEventArgs(IList<ILayer> layers, int numPoints, bool setProjectAlignStatus = true)
        {
            // Points is left null on this path, and only the count is known.
            Layers = layers;
            NumAlignmentPoints = numPoints;
            SetProjectAlignStatus = setProjectAlignStatus;
        }

        /// <summary>
        /// Constructor that sets the layers to null and the numPoints to 2. This can be used when adding layers
        /// to an existing alignment.
        /// </summary>
        public GlobalAlignmentEventArgs() : this(null, 2)
        {
        }

        /// <summary>
        /// Constructor that sets the numPoints to 2. This can be used when adding layers to an existing alignment.
        /// </summary>
        public GlobalAlignmentEventArgs(IList<ILayer> layers, bool setProjectAlignStatus = true)
            : this(layers, 2, setProjectAlignStatus)
        {
        }

        /// <summary>
        /// Set only by the list constructor and null otherwise; the list is stored as passed, not
        /// copied.
        /// </summary>
        public IList<PointMapping> Points { get; private set; }
        public bool SetProjectAlignStatus { get; private set; }
    }

    /// <summary>
    /// Holds the command-line arguments as a single array reference, so later changes the caller
    /// makes to the array are visible through CommandLineArgs.
    /// </summary>
    public class RestartEventArgs : EventArgs
    {
        public RestartEventArgs(string[] cmdLineArgs)
        {
            CommandLineArgs = cmdLineArgs;
        }

        public string[] CommandLineArgs { get; private set; }
    }

    /// <summary>
    /// An event arg class to specify the alignments entered by a user.
    /// </summary>
    public class AlignLayerEventArgs : EventArgs
    {
        /// <summary>
        /// The layer to be aligned
        /// </summary>
        public IVisibleLayer VisibleLayer { get; private set; }

        /// <summary>
        /// The number of alignment points to be completed.
        /// </summary>
        public int NumAlignmentPoints { get; private set; }

        /// <summary>
        /// Like the global alignment args, the count comes from points.Count, so points must not be
        /// null.
        /// </summary>
        public AlignLayerEventArgs(IVisibleLayer layer, IList<PointMapping> points)
        {
            Points = points;
            NumAlignmentPoints = points.Count;
            VisibleLayer = layer;
        }

        /// <summary>
        /// Points stays null here, and only VisibleLayer and the count are set.
        /// </summary>
        public AlignLayerEventArgs(IVisibleLayer layer, int numPoints)
        {
            VisibleLayer = layer;
            NumAlignmentPoints = numPoints;
        }

        public IList<PointMapping> Points { get; private set; }
    }

    /// <summary>
    /// Carries the layer, plane index, selection and UseAllPlanes flag unchanged. Nothing here
    /// checks PlaneIndex against the layer's planes.
    /// </summary>
    public class AlignTilesEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor to initialize all variables.
        /// </summary>
        public AlignTilesEventArgs(TileLayer tileLayer, int planeIndex, TileLayerSelection selection, bool useAllPlanes)
        {
            TileLayer = tileLayer;
            PlaneIndex = planeIndex;
            Selection = selection;
            UseAllPlanes = useAllPlanes;
        }

        public TileLayer TileLayer { get; private set; }

        public int PlaneIndex { get; private set; }

        public TileLayerSelection Selection { get; private set; }

        public bool UseAllPlanes { get; private set; }
    }

    /// <summary>
    /// Repeats the tile alignment request values and adds Canceled, so a handler can match the
    /// finished work to its request. Note that the selection property is named TileLayerSelection
    /// here but Selection in AlignTilesEventArgs.
    /// </summary>
    public class TileAlignmentDoneEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor to initialize all variables.
        /// </summary>
        public TileAlignmentDoneEventArgs(TileLayer tileLayer, int planeIndex, TileLayerSelection selection, bool useAllPlanes, bool canceled)
        {
            TileLayer = tileLayer;
            TileLayerSelection = selection;
            PlaneIndex = planeIndex;
            UseAllPlanes = useAllPlanes;
            Canceled = canceled;
        }

        public TileLayer TileLayer { get; private set; }

        public TileLayerSelection TileLayerSelection { get; private set; }

        public int PlaneIndex { get; private set; }

        public bool UseAllPlanes { get; private set; }

        public bool Canceled { get; private set; }
    }

    /// <summary>
    /// Every property is publicly settable: the raiser sets the description, root folder, button
    /// flag and an initial SelectedPath, and the handler may overwrite SelectedPath and set Result.
    /// RootFolder defaults to Environment.SpecialFolder.Desktop, the enum's zero value, when left
    /// unset.
    /// </summary>
    public class DirectoryPromptEventArgs : EventArgs
    {
        public string Description { get; set; }
        public Environment.SpecialFolder RootFolder { get; set; }
        public string SelectedPath { get; set; }
        public bool ShowNewFolderButton { get; set; }
        public PromptResult Result { get; set; }
    }

    /// <summary>
    /// SelectedFilename and Result are the fields a handler writes back. The others describe the
    /// dialog to show.
    /// </summary>
    public class SaveFilePromptEventArgs : EventArgs
    {
        public string InitialDirectory { get; set; }
        public string Filter { get; set; }
        public int FilterIndex { get; set; }
        public string Title { get; set; }
        public string DefaultFilename { get; set; }
        public bool AddExtension { get; set; }
        public string DefaultExt { get; set; }
        public string SelectedFilename { get; set; }
        public PromptResult Result { get; set; }
    }

    /// <summary>
    /// Has separate fields for one file, SelectedFilename, and for many, SelectedFilenames, next to
    /// the Multiselect flag. A reader must look at the field that matches the mode it asked for.
    /// </summary>
    public class OpenFilePromptEventArgs : EventArgs
    {
        public string InitialDirectory { get; set; }
        public string Filter { get; set; }
        public string Title { get; set; }
        public string DefaultFilename { get; set; }
        public string DefaultExt { get; set; }
        public bool Multiselect { get; set; }
        public string SelectedFilename { get; set; }
        public string[] SelectedFilenames { get; set; }
        public PromptResult Result { get; set; }
    }

    /// <summary>
    /// Result and NotAgain are settable like the inputs, so the handler can report the chosen
    /// button and checkbox state in the same object. TimeSpan defaults to TimeSpan.Zero when not
    /// set.
    /// </summary>
    public class ShowMessageEventArgs : EventArgs
    {
        public string Message { get; set; }

        public string Caption { get; set; }

        public ShowMessageImage Image { get; set; }

        public string CustomImageSource { get; set; }

        public ShowMessageButtons Buttons { get; set; }

        public ShowMessageResult Result { get; set; }

        public TimeSpan TimeSpan { get; set; }

        public bool ShowNotAgain { get; set; }

        public bool NotAgain { get; set; }

        public IList<MessageBoxViewButton> CustomButtons { get; set; }
    }

    /// <summary>
    /// Position and Size are nullable, so null means no value was supplied rather than a zero point
    /// or size.
    /// </summary>
    public class ShowCustomDialogEventArgs : EventArgs
    {
        public string Caption { get; set; }
        public Control View { get; set; }
        public bool Modeless {get; set; }
        public Window Window { get; set; }
        public Point? Position { get; set; }
        public Size? Size { get; set; }
    }

    public class ColorPromptEventArgs : EventArgs
    {
        public Color Color { get; set; }
        public PromptResult Result { get; set; }
    }

    /// <summary>
    /// Adds SelectedFilterIndex to the outcome, which SaveFilePromptEventArgs has no field for.
    /// </summary>
    public class FilePromptResults
    {
        public PromptResult Result { get; set; }
        public string SelectedFilename { get; set; }
        public int SelectedFilterIndex { get; set; }
    }

    public class MultipleFilesPromptResults
    {
        public PromptResult Result { get; set; }
        public string[] SelectedFilenames { get; set; }
    }

    public class DirectoryPromptResults
    {
        public PromptResult Result { get; set; }
        public string SelectedPath { get; set; }
    }

    public class ColorPromptResults
    {
        public PromptResult Result { get; set; }
        public Color Color { get; set; }
    }

    /// <summary>
    /// Its result field is named PromptResult, unlike the Result used by the other result classes.
    /// </summary>
    public class StringPromptResults
    {
        public PromptResult PromptResult { get; set; }

        public string Value { get; set; }
    }

    public class StringPromptEventArgs : EventArgs
    {
        public string Title { get; set; }

        public string Prompt { get; set; }

        public string InitialValue { get; set; }

        public PromptResult PromptResult { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// The view writes Ok, the name, the manager and the template back into this object.
    /// </summary>
    public class NewTileLayerPromptEventArgs : EventArgs
    {
        /// <summary>
        /// Only the name and manager are seeded. Ok stays false and TileSetTemplate stays null
        /// until the view writes them.
        /// </summary>
        public NewTileLayerPromptEventArgs(string initialName, Plugin.Interfaces.ITileLayerManager initialManager)
        {
            TileLayerName = initialName;
            TileLayerManager = initialManager;
        }

        public bool Ok { get; set; }
        public string TileLayerName { get; set; }
        public Plugin.Interfaces.ITileLayerManager TileLayerManager { get; set; }
        public TileSetTemplate TileSetTemplate { get; set; }
    }

    public class NewTileLayerPromptResults
    {
        /// <summary>
        /// An immutable snapshot of the same four values the prompt args carry, set once here.
        /// </summary>
        public NewTileLayerPromptResults(bool ok, string tileLayerName, Plugin.Interfaces.ITileLayerManager tileLayerManager, TileSetTemplate tileSetTemplate)
        {
            Ok = ok;
            TileLayerName = tileLayerName;
            TileLayerManager = tileLayerManager;
            TileSetTemplate = tileSetTemplate;
        }

        public bool Ok { get; private set; }
        public string TileLayerName { get; private set; }
        public Plugin.Interfaces.ITileLayerManager TileLayerManager { get; private set; }
        public TileSetTemplate TileSetTemplate { get; private set; }
    }

    /// <summary>
    /// Bitmap starts null and is filled in by whoever handles the request.
    /// </summary>
    public class ScreenshotRequestEventArgs : EventArgs
    {
        public System.Drawing.Bitmap Bitmap { get; set; }
    }

    public class FiducialPromptEventArgs : EventArgs
    {
        public HolderFiducialViewModel FiducialViewModel { get; set; }
        public bool RetryPrompt { get; set; }
        public String InfoText { get; set; }
    }

    public class SaveSelectionRequestEventArgs : EventArgs
    {
        /// <summary>
        /// The size is given as System.Drawing.Size because the System.Windows import would
        /// otherwise bind Size to the WPF double-based struct.
        /// </summary>
        public SaveSelectionRequestEventArgs(AreaSelectionEventArgs area, string filename, ImageFormat fileFormat,
                                             System.Drawing.Size targetSize, bool addScaleBar)
        {
            Area = area;
            Filename = filename;
            FileFormat = fileFormat;
            TargetSize = targetSize;
            AddScaleBar = addScaleBar;
        }

        public AreaSelectionEventArgs Area { get; private set; }

        public string Filename { get; private set; }

        public ImageFormat FileFormat { get; private set; }

        public System.Drawing.Size TargetSize { get; private set; }

        public bool AddScaleBar { get; private set; }
    }

    public class DuplicateProjectEventArgs : EventArgs
    {
        /// <summary>
        /// FromSameLocation is fixed when the args are created, while Solution has a public setter
        /// so the handler can choose it.
        /// </summary>
        public DuplicateProjectEventArgs(bool fromSameLocation)
        {
            FromSameLocation = fromSameLocation;
        }

        public bool FromSameLocation { get; private set; }

        public DuplicateProjectSolution Solution { get; set; }
    }

    /// <summary>
    /// Names the target plugin only by its Guid.
    /// </summary>
    public class PluginPanelEventArgs : EventArgs
    {
        public PluginPanelEventArgs(Guid pluginGuid)
        {
            PluginGuid = pluginGuid;
        }

        public Guid PluginGuid { get; private set; }
    }
}
