/*
 * Holds the settings a dialog binds to when saving a selection as an image: target width, aspect
 * ratio, scale bar, channel layout, output format and file name. Setters raise change
 * notifications. The width, channel mode, format and file name setters also rerun UpdateState,
 * which decides which channel options are open and checks the size limit for plain Tiff. The file
 * command opens a save prompt whose filter entries map by position to formats in a parallel list,
 * then stores the format before the name. UpdateState can ask the user questions and may itself
 * change the format or width, which reenters it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Rendario.Applications.Common.LargeImage;
using Rendario.Imaging.RawImage;
using System.Windows;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Common.ViewModels;
using System.Windows.Controls;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class SaveImageSelectionViewModel : ViewModelBase
    {
        /// <summary>
        /// Width of the image at full resolution; UseFullResolutionCommand copies it into
        /// TargetImagePixelWidth. Changing it runs no checks of its own.
        /// </summary>
        private int fullResolutionPixelWidth = 1024;
        /// <summary>
        /// Width in pixels of the image to be written; the height follows from AspectRatio, so with
        /// the defaults the image is 1024 by 1024, about 1.05 MPx.
        /// </summary>
        private int targetImagePixelWidth = 1024;
        /// <summary>
        /// Height divided by width; ImageSizeMPx multiplies by it and the plain Tiff width limit
        /// divides by it.
        /// </summary>
        private double aspectRatio = 1.0;
        /// <summary>
        /// Largest size in megapixels a plain Tiff may reach before UpdateState asks whether to
        /// switch to tiled Tiff or shrink the width.
        /// </summary>
        private double maxImageSizeMPx = 4;
        private bool addScaleBar = true;
        private bool flattened = true;
        private bool separateChannels = false;
        private bool isMultichannel = false;
        private bool multichannelEnabled = false;
        private bool useFullResolutionEnabled = false;
        private string filename = string.Empty;
        private string title = string.Empty;
        private bool selectFileEnabled = true;
        
        private ICommand useFullResolutionCommand;
        private ICommand selectFileCommand;

        /// <summary>
        /// Starts as Invalid, so FileFormat reads Unknown until a format is chosen or set from
        /// outside.
        /// </summary>
        private ImageFormat imageFormat = ImageFormat.Invalid;

        /// <summary>
        /// True when the format is OMETiff and the file name has .ome before its last extension; it
        /// picks between the Tiff and OME Tiff labels and decides whether the plain Tiff size limit
        /// applies.
        /// </summary>
        private bool isOME = false;

        #region Public Properties
        /// <summary>
        /// This property is created for the bounding presenter to avoid binding exception 
        /// that is bound to fail if we use the FullResolutionPixelWidth directly in binding textbox.
        /// </summary>
        public int FullResolutionPixelWidth
        {
            get
            {
                return fullResolutionPixelWidth;
            }

            set
            {
                if (fullResolutionPixelWidth != value)
                {
                    fullResolutionPixelWidth = value;
                    OnPropertyChanged("FullResolutionPixelWidth");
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
                if (targetImagePixelWidth != value)
                {
                    targetImagePixelWidth = value;
                    OnPropertyChanged("TargetImagePixelWidth");
                    OnPropertyChanged("ImageSizeMPx");
                    // Runs the size check at once; when the check shrinks the width it sets this
                    // property again, and that second pass finds the size within the limit.
                    UpdateState();
                }
            }
        }

        public double AspectRatio
        {
            get
            {
                return aspectRatio;
            }

            set
            {
                if (aspectRatio != value)
                {
                    aspectRatio = value;
                    OnPropertyChanged("AspectRatio");
                    // Only ImageSizeMPx is refreshed here and no UpdateState runs, so a new ratio
                    // alone does not trigger the plain Tiff size check.
                    OnPropertyChanged("ImageSizeMPx");
                }
            }
        }

        public double ImageSizeMPx
        {
            get
            {
                // Width times height in millions of pixels, with height = ratio × width; for 2000
                // pixels at ratio 0.75 this is 0.75 × 2000 × 2000 / 1e6 = 3.0.
                return aspectRatio * targetImagePixelWidth * targetImagePixelWidth / 1000.0 / 1000.0;
            }
        }

        public double MaxImageSizeMPx
        {
            get
            {
                return maxImageSizeMPx;
            }

            set
            {
                if (maxImageSizeMPx != value)
                {
                    maxImageSizeMPx = value;
                    OnPropertyChanged("MaxImageSizeMPx");
                }
            }
        }

        public bool AddScaleBar
        {
            get
            {
                return addScaleBar;
            }

            set
            {
                if (addScaleBar != value)
                {
                    addScaleBar = value;
                    OnPropertyChanged("AddScaleBar");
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
                if (flattened != value)
                {
                    flattened = value;
                    OnPropertyChanged("Flattened");
                    // Keeps SeparateChannels the opposite of Flattened; the SeparateChannels
                    // setter then writes Flattened back with the value it already holds, so the
                    // exchange stops after one round.
                    SeparateChannels = !flattened;
                }
            }
        }

        public bool SeparateChannels
        {
            get
            {
                return separateChannels;
            }

            set
            {
                if (separateChannels != value)
                {
                    separateChannels = value;
                    OnPropertyChanged("SeparateChannels");
                    // Because each side writes only on change, setting either property updates
                    // both and raises each notification once.
                    Flattened = !separateChannels;
                }
            }
        }

        public bool IsMultichannel
        {
            get
            {
                return isMultichannel;
            }

            set
            {
                if (isMultichannel != value)
                {
                    isMultichannel = value;
                    OnPropertyChanged("IsMultichannel");
                    // Entering or leaving multichannel mode opens or closes the channel options
                    // through UpdateState.
                    UpdateState();
                }
            }
        }

        public bool MultichannelEnabled
        {
            get
            {
                return multichannelEnabled;
            }

            set
            {
                if (multichannelEnabled != value)
                {
                    multichannelEnabled = value;
                    OnPropertyChanged("MultichannelEnabled");
                }
            }
        }

        public bool UseFullResolutionEnabled
        {
            get
            {
                return useFullResolutionEnabled;
            }

            set
            {
                if (useFullResolutionEnabled != value)
                {
                    useFullResolutionEnabled = value;
                    OnPropertyChanged("UseFullResolutionEnabled");
                }
            }
        }
        
        public ICommand UseFullResolutionCommand
        {
            get
            {
                if (useFullResolutionCommand == null)
                    useFullResolutionCommand = new RelayCommand((param) => this.UseFullResolution());

                return useFullResolutionCommand;
            }
        }

        private void UseFullResolution()
        {
            // Goes through the setter, so UpdateState runs and may prompt if the full width is
            // over the plain Tiff limit.
            TargetImagePixelWidth = FullResolutionPixelWidth;
        }

        public ICommand SelectFileCommand
        {
            get
            {
                if (selectFileCommand == null)
                    selectFileCommand = new RelayCommand((param) => this.SelectFile());

                return selectFileCommand;
            }
        }

        private void SelectFile()
        {
            // The filter entries and formats are parallel lists, so filter entry n maps to
            // formats[n - 1].
            List<string> filter = new List<string>();
            List<ImageFormat> formats = new List<ImageFormat>();
            string defaultExt = "";
            string initialDirectory = "";

            // In multichannel mode both Tiff entries map to OMETiff, and the label is later chosen
            // by whether the name ends in .ome.tif; otherwise the second entry is tiled Tiff.
            if (IsMultichannel)
            {
                filter.Add("Tiff Image (*.tif)|*.tif");
                formats.Add(ImageFormat.OMETiff);

                filter.Add("OME Tiff Image (*.ome.tif)|*.ome.tif");
                formats.Add(ImageFormat.OMETiff);
            }
            else
            {
                filter.Add("Tiff Image (*.tif)|*.tif");
                formats.Add(ImageFormat.OMETiff);

                filter.Add("Tiled Tiff Image (*.tif)|*.tif");
                formats.Add(ImageFormat.TiledTiff);
            }

            // HD View is always the last entry in both lists; its pattern is a backslash rather
            // than an extension.
            filter.Add("HD View|\\");
            formats.Add(ImageFormat.HdView);
            
            // The prompt opens in the folder of the current name; an empty name leaves the start
            // folder empty.
            if (!string.IsNullOrEmpty(Filename))
            {
                initialDirectory = System.IO.Path.GetDirectoryName(Filename);
            }
            
            // The current Filename is offered as the suggested name, and defaultExt stays empty,
            // so this code asks for no default extension.
            FilePromptResults promptResult = PromptForSaveFile("Choose a file to save selection result", initialDirectory, Filename, string.Join("|", filter.ToArray()), defaultExt, true, null);
            if (promptResult.Result == PromptResult.Ok)
            {
                // The filter index is read as one-based, and 0 keeps the current format so that
                // only the name is replaced; in single-channel mode, index 2 picks formats[1],
                // tiled Tiff.
                if(promptResult.SelectedFilterIndex > 0)
                {
                    // The format is set before Filename so the Filename setter sees the new format
                    // when it decides whether the name is OME; the chosen name's .ome part is read
                    // first so the check that the format setter runs already sees it.
                    isOME = string.Compare(Path.GetExtension(Path.GetFileNameWithoutExtension(promptResult.SelectedFilename)), ".ome", true) == 0;
                    ImageFormat = formats[promptResult.SelectedFilterIndex - 1];
                }
                // If the name differs, its setter recomputes isOME and reruns UpdateState against
                // the format chosen above.
                Filename = promptResult.SelectedFilename;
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
                    OnPropertyChanged("ImageFormat");
                    // A format change reruns UpdateState, which may prompt about the size limit
                    // when the new format is plain Tiff.
                    UpdateState();
                }
            }
        }

        /// <summary>
        /// Display label for the current format; OMETiff shows as OME Tiff or Tiff depending on
        /// isOME, and any value not listed reads Unknown.
        /// </summary>
        public string FileFormat
        {
            get
            {
                switch (imageFormat)
                {
                    case ImageFormat.TiledTiff:
                        return "Tiled Tiff";
                    case ImageFormat.OMETiff:
                        if(isOME)
                            return "OME Tiff";
                        return "Tiff";
                    case ImageFormat.HdView:
                        return "HD View";
                    case ImageFormat.Raw:
                        return "Raw";
                    default:
                        return "Unknown";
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
                    OnPropertyChanged("Filename");

                    // For scan.ome.tif, removing the last extension leaves scan.ome, whose
                    // extension .ome matches regardless of case, so isOME becomes true; scan.tif,
                    // or any format other than OMETiff, gives false.
                    if (ImageFormat == ImageFormat.OMETiff)
                    {
                        if (string.Compare(Path.GetExtension(Path.GetFileNameWithoutExtension(Filename)), ".ome", true) == 0)
                            isOME = true;
                        else
                            isOME = false;
                    }
                    else
                        isOME = false;
                    
                    // Runs after isOME is set, so the plain Tiff check sees the new name.
                    UpdateState();
                }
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
        #endregion

        #region Private Methods

        private int GetMaxTargetImageWidthForPlainTiff()
        {
            // Largest width that keeps the image within MaxImageSizeMPx at the current ratio,
            // truncated so the size never exceeds the limit; for 4 MPx and ratio 0.75, √(4e6 /
            // 0.75) ≈ 2309.4 gives 2309, which is 3.9986 MPx.
            return (int)Math.Sqrt(MaxImageSizeMPx * 1e6 / AspectRatio);
        }

        private bool IsPlainTiff()
        {
            // Plain Tiff means the OMETiff format with a name that lacks .ome; this is the only
            // case the size limit applies to.
            return (imageFormat == Project.ImageFormat.OMETiff && !isOME);
        }

        /// <summary>
        /// Recomputes the channel options and the size check from the current format, name and
        /// width after each setter that can affect them.
        /// </summary>
        private void UpdateState()
        {
            if (IsMultichannel)
            {
                // With several channels, HD View and any format other than OMETiff force one
                // flattened image; OME Tiff forces separate channels and keeps the choice closed,
                // while plain Tiff lets the user pick.
                switch (ImageFormat)
                {
                    case ImageFormat.HdView:
                        MultichannelEnabled = false;
                        SeparateChannels = false;
                        break;
                    case ImageFormat.OMETiff:
                        MultichannelEnabled = (isOME == false);
                        if (isOME)
                            SeparateChannels = true;
                        break;
                    default:
                        MultichannelEnabled = false;
                        SeparateChannels = false;
                        break;
                }
            }
            else
            {
                // Single-channel images always save flattened, since setting SeparateChannels
                // false also sets Flattened true.
                MultichannelEnabled = false;
                SeparateChannels = false;
            }

            // Raised on every pass because the label depends on isOME, which the Filename setter
            // changes without a notification of its own.
            OnPropertyChanged("FileFormat");
            if (IsPlainTiff())
            {
                // Width 2048 at ratio 1 is about 4.19 MPx, which is over the default 4 MPx, so the
                // user is asked.
                if (ImageSizeMPx > MaxImageSizeMPx)
                {
                    ShowMessageResult result = ShowMessage("The resulting image is too large to be saved in plain Tiff. Do you want to switch to tiled Tiff format?",
                        "Question", ShowMessageButtons.YesNo, ShowMessageImage.Question);

                    if (result == ShowMessageResult.Yes)
                    {
                        // Setting tiled Tiff reenters UpdateState, where the format no longer
                        // counts as plain Tiff, so no further prompt follows.
                        ImageFormat = Project.ImageFormat.TiledTiff;
                    }
                    else
                    {
                        // Shrinks the width to the limit; the setter reruns UpdateState, which now
                        // finds the size within bounds.
                        TargetImagePixelWidth = GetMaxTargetImageWidthForPlainTiff();
                        ShowMessage("The resulting image size has been decreased because of memory limitations. If you want to save full resolution image then you should select Tiled Tiff or HD View format.",
                            "Information", ShowMessageButtons.Ok, ShowMessageImage.Info);

                    }
                    UseFullResolutionEnabled = true;
                }
                else
                {
                    UseFullResolutionEnabled = true;
                }
            }
            else
            {
                UseFullResolutionEnabled = true;
            }
        }
        #endregion
    }
}
