/*
 * Holds the stitching dialog's choices: whether the result goes into the project or to a file, the
 * output format and name, channel layout, cropping, blending and an optional target width. Each
 * change of destination, format or name runs UpdateState. UpdateState enables OK and the file
 * button and, per format, forces or opens the channel layout choice and the target width.
 * Multichannel and Flattened are kept opposite by their setters. The file command builds its save
 * prompt filter from AvailableImageFormats, which must be set before it runs, and stores the
 * chosen format before the name.
 */
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Common.ViewModels;
using System.Windows.Input;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class StitchingOptionsViewModel : ViewModelBase
    {
        private int numChannels;
        private string title;
        private bool cropImage = true;
        private bool blendTiles = true;
        private bool targetPixelWidthEnabled;
        /// <summary>
        /// Whether a target width has been chosen; it is cleared whenever the width option is
        /// disabled.
        /// </summary>
        private bool targetImagePixelWidthSet;
        private int targetImagePixelWidth = 1024;
        private bool multichannel;
        private bool flattened;
        private bool channelsTypeEnabled;
        private bool stitchToProject = true;
        private bool stitchToFile = false;
        private string filename = string.Empty;
        private bool selectFileEnabled = true;
        private ImageFormat imageFormat;
        private bool okayEnabled;
        private ImageFormat[] availableImageFormats;
        
        private ICommand selectFileCommand;
      
        public StitchingOptionsViewModel(int numChannels, bool stitchToProject, ImageFormat imageFormat, string title, string filename)
        {
            // Fields are assigned directly, so no notifications fire here and UpdateState runs
            // once at the end; stitchToFile starts as the opposite of stitchToProject.
            this.numChannels = numChannels;
            this.title = title;
            this.filename = filename;
            this.stitchToProject = stitchToProject;
            this.stitchToFile = !stitchToProject;
            this.imageFormat = imageFormat;
            // With more than one channel this sets Multichannel true; with one it matches the
            // field and changes nothing, leaving UpdateState to set flattened for HD View, OMETiff
            // and Raw.
            Multichannel = numChannels > 1;

            UpdateState();
        }

        public int NumChannels
        {
            get
            {
                return numChannels;
            }
        }

        public string Title
        {
            get
            {
                return title;
            }

            set
            {
                if (title != value)
                {
                    title = value;
                    OnPropertyChanged("Title");
                }
            }
        }

        public bool CropImage
        {
            get
            {
                return cropImage;
            }

            set
            {
                if (cropImage != value)
                {
                    cropImage = value;
                    OnPropertyChanged("CropImage");
                }
            }
        }

        public bool BlendTiles
        {
            get
            {
                return blendTiles;
            }

            set
            {
                if (blendTiles != value)
                {
                    blendTiles = value;
                    OnPropertyChanged("BlendTiles");
                }
            }
        }

        public bool TargetPixelWidthEnabled
        {
            get
            {
                return targetPixelWidthEnabled;
            }

            set
            {
                if (targetPixelWidthEnabled != value)
                {
                    targetPixelWidthEnabled = value;
                    OnPropertyChanged("TargetPixelWidthEnabled");

                    // Disabling the option also clears the chosen flag; enabling leaves the flag
                    // as it is until it is set again.
                    if (!targetPixelWidthEnabled)
                    {
                        TargetImagePixelWidthSet = false;
                    }
                }
            }
        }

        public bool TargetImagePixelWidthSet
        {
            get
            {
                return targetImagePixelWidthSet;
            }

            set
            {
                if (targetImagePixelWidthSet != value)
                {
                    targetImagePixelWidthSet = value;
                    OnPropertyChanged("TargetImagePixelWidthSet");
                }
            }
        }

        public int TargetImagePixelWidth
        {
            get
            {
                return targetImagePixelWidth;
            }

            set
            {
                if(targetImagePixelWidth != value)
                {
                    targetImagePixelWidth = value;
                    OnPropertyChanged("TargetImagePixelWidth");
                }
            }
        }

        public bool Multichannel
        {
            get
            {
                return multichannel;
            }

            set
            {
                if(multichannel != value)
                {
                    multichannel = value;
                    // Flattened is written before Multichannel is announced; Flattened then sets
                    // Multichannel to the value it already holds, so the pair settles after one
                    // round.
                    Flattened = !multichannel;
                    OnPropertyChanged("Multichannel");
                }
            }
        }

        public bool Flattened
        {
            get
            {
                return flattened;
            }

            set
            {
                if(flattened != value)
                {
                    flattened = value;
                    // Mirror of the Multichannel setter; each side writes the other only on
                    // change.
                    Multichannel = !flattened;
                    OnPropertyChanged("Flattened");
                }
            }
        }

        public bool ChannelsTypeEnabled
        {
            get
            {
                return channelsTypeEnabled;
            }

            set
            {
                if (channelsTypeEnabled != value)
                {
                    channelsTypeEnabled = value;
                    OnPropertyChanged("ChannelsTypeEnabled");
                }
            }
        }

        public bool StitchToProject
        {
            get
            {
                return stitchToProject;
            }

            set
            {
                if (stitchToProject != value)
                {
                    stitchToProject = value;
                    // The two destination flags stay opposite.
                    stitchToFile = !stitchToProject;
                    
                    if (stitchToProject)
                    {
                        // Going back to the project resets the name to DefaultFilename and the
                        // format to HD View; the name's setter may run UpdateState with the old
                        // format, and the format field is written directly, so the call below
                        // brings the state up to date.
                        Filename = DefaultFilename;
                        imageFormat = ImageFormat.HdView;
                        OnPropertyChanged("ImageFormat");
                    }

                    UpdateState();
                    OnPropertyChanged("StitchToProject");
                }
            }
        }

        public bool StitchToFile
        {
            get
            {
                return stitchToFile;
            }

            set
            {
                if (stitchToFile != value)
                {
                    stitchToFile = value;
                    stitchToProject = !stitchToFile;

                    // Switching to a file keeps the current name and format; UpdateState then
                    // requires a name before OK is enabled.
                    UpdateState();
                    OnPropertyChanged("StitchToFile");
                }
            }
        }

        private void UpdateState()
        {
            // OK is open at any time for the project destination, and for a file destination only
            // once a name exists.
            OkayEnabled = StitchToProject || !string.IsNullOrEmpty(Filename);
            SelectFileEnabled = StitchToFile;

            switch(imageFormat)
            {
                // For HD View, the layout follows the channel count and cannot be changed, and the
                // width option is off, which also clears TargetImagePixelWidthSet.
                case(ImageFormat.HdView):
                    if(NumChannels > 1)
                        Multichannel = true;
                    else
                    {
                        Flattened = true;
                    }
                    ChannelsTypeEnabled = false;
                    TargetPixelWidthEnabled = false;
                    break;
                case(ImageFormat.OMETiff):
                    // A name ending in .ome.tif forces the layout from the channel count, while a
                    // plain .tif name or no name lets a multichannel result choose and keeps the
                    // current choice; for example, 3 channels with run.ome.tif lock Multichannel
                    // on, while run.tif opens the choice.
                    if (!string.IsNullOrEmpty(Filename))
                    {
                        var filenameNoext = System.IO.Path.GetFileNameWithoutExtension(Filename);
                        if (string.Compare(System.IO.Path.GetExtension(filenameNoext), ".ome", true) == 0)
                        {
                            if (NumChannels > 1)
                                Multichannel = true;
                            else
                                Flattened = true;
                            ChannelsTypeEnabled = false;
                        }
                        else
                        {
                            if (NumChannels > 1)
                            {
                                ChannelsTypeEnabled = true;
                            }
                            else
                            {
                                Flattened = true;
                                ChannelsTypeEnabled = false;
                            }
                        }
                    }
                    else
                    {
                        if (NumChannels > 1)
                        {
                            ChannelsTypeEnabled = true;
                        }
                        else
                        {
                            Flattened = true;
                            ChannelsTypeEnabled = false;
                        }
                    }
                    // Any Tiff result may be resized, so the width option is on.
                    TargetPixelWidthEnabled = true;
                    break;
                case(ImageFormat.Raw):
                    // Raw forces the layout from the channel count like HD View but allows a
                    // target width.
                    if(NumChannels > 1)
                        Multichannel = true;
                    else
                    {
                        Flattened = true;
                    }
                    ChannelsTypeEnabled = false;
                    TargetPixelWidthEnabled = true;
                    break;
                // Other formats change only OK and the file button.
                default:
                    break;
            }
        }

        /// <summary>
        /// Name restored when the destination switches back to the project.
        /// </summary>
        public string DefaultFilename
        {
            get;
            set;
        }

        public ImageFormat ImageFormat
        {
            get
            {
                return imageFormat;
            }

            set
            {
                if (imageFormat != value)
                {
                    imageFormat = value;
                    // UpdateState runs before the change is announced, so bindings that read
                    // ImageFormat see the dependent flags already updated.
                    UpdateState();
                    OnPropertyChanged("ImageFormat");
                }
            }
        }

        public string Filename
        {
            get
            {
                return filename;
            }

            set
            {
                if (filename != value)
                {
                    filename = value;
                    // A new name reruns UpdateState, which reads the name's .ome part and
                    // refreshes OK.
                    UpdateState();
                    OnPropertyChanged("Filename");                   
                }
            }
        }

        public bool OkayEnabled
        {
            get
            {
                return okayEnabled;
            }

            set
            {
                if (okayEnabled != value)
                {
                    okayEnabled = value;
                    OnPropertyChanged("OkayEnabled");
                }
            }
        }

        public bool SelectFileEnabled
        {
            get
            {
                return selectFileEnabled;
            }

            set
            {
                if (selectFileEnabled != value)
                {
                    selectFileEnabled = value;
                    OnPropertyChanged("SelectFileEnabled");
                }
            }
        }

        public ICommand SelectFileCommand
        {
            get
            {
                // Created on first access and cached, so every binding gets the same command
                // instance.
                if (selectFileCommand == null)
                    selectFileCommand = new RelayCommand((param) => this.SelectFile());

                return selectFileCommand;
            }
        }

        private void SelectFile()
        {
            // Filter entries and formats are parallel lists built in AvailableImageFormats order,
            // and the first format decides defaultExt: empty for HD View, tif for OMETiff, raw for
            // Raw.
            List<string> filter = new List<string>();
            List<ImageFormat> formats = new List<ImageFormat>();
            string defaultExt = "";
            foreach(ImageFormat imageFormat in AvailableImageFormats)
            {
                switch (imageFormat)
                {
                    case ImageFormat.HdView:
                        if (filter.Count == 0)//default format
                        {
                            defaultExt = "";
                        }
                        filter.Add("HD View|\\");
                        formats.Add(ImageFormat.HdView);
                        break;
                    // OMETiff adds two entries, Tiff and OME Tiff, both mapped to OMETiff;
                    // UpdateState later tells them apart by the .ome in the chosen name.
                    case ImageFormat.OMETiff:
                        if (filter.Count == 0)//default format
                        {
                            defaultExt = "tif";
                        }
                        filter.Add("Tiff Image (*.tif)|*.tif");
                        formats.Add(ImageFormat.OMETiff);

                        filter.Add("OME Tiff Image (*.ome.tif)|*.ome.tif");
                        formats.Add(ImageFormat.OMETiff);
                        break;
                    case ImageFormat.Raw:
                        if (filter.Count == 0)//default format
                        {
                            defaultExt = "raw";
                        }
                        filter.Add("RAW Image (*.raw)|*.raw");
                        formats.Add(ImageFormat.Raw);
                        break;
                    default:
                        // Any other format, such as TiledTiff, stops the command with an exception
                        // before the prompt opens.
                        throw new System.IO.InvalidDataException(string.Format("Unsupported image format {0}", imageFormat));
                }
            }

            string initialDirectory = "";
            if (string.IsNullOrEmpty(Filename) == false)
            {
                initialDirectory = System.IO.Path.GetDirectoryName(Filename);
            }

            // Title is offered as the suggested name, and the prompt starts in the folder of the
            // current name.
            FilePromptResults promptResult = PromptForSaveFile("Choose a file to save stitched result", initialDirectory, Title, string.Join("|", filter.ToArray()), defaultExt, true, null);
            if (promptResult.Result == PromptResult.Ok)
            {
                // The index is one-based: with HdView then OMETiff available, the entries are HD
                // View, Tiff and OME Tiff, and index 3 maps to formats[2], OMETiff; 0 leaves the
                // format as it is, and setting the format first lets the name's UpdateState see
                // it.
                if(promptResult.SelectedFilterIndex > 0)
                {
                    ImageFormat = formats[promptResult.SelectedFilterIndex - 1];
                }
                Filename = promptResult.SelectedFilename;
            }
        }

        public ImageFormat[] AvailableImageFormats
        {
            get
            {
                return availableImageFormats;
            }

            set
            {
                // Compared by reference, so assigning an equal but new array still notifies.
                if (availableImageFormats != value)
                {
                    availableImageFormats = value;
                    OnPropertyChanged("AvailableImageFormats");
                }
            }
        }
    }
}
