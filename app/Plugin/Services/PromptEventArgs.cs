/*
 * Carries each question of MessageService to the screen and the screen's answer back.
 * MessagePromptEventArgs starts its result at Cancel. The other result members start null, and
 * MessageService supplies the cancelled answer itself. Progress and working dialogs share their
 * opening settings through DialogPromptEventArgs. The save prompt reuses the open-file fields and
 * adds its own. The custom dialog arguments hold their WPF objects typed as object and cast them
 * only when the WPF-typed properties are read.
 */
using System;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    // The arguments of the IMessageServiceHandler events. The question is fixed at construction;
    // the handler writes the answer into the settable result member.

    public class MessagePromptEventArgs : EventArgs
    {
        public MessagePromptEventArgs(string message, string caption, ShowMessageButtons buttons, ShowMessageImage image, string customImageSource, bool showNotAgain, bool notAgain)
        {
            Message = message;
            Caption = caption;
            Buttons = buttons;
            Image = image;
            CustomImageSource = customImageSource;
            ShowNotAgain = showNotAgain;
            NotAgain = notAgain;
            // Starting at Cancel means a message that nobody answers, or a handler that sets no
            // result, reads as cancelled.
            Result = ShowMessageResult.Cancel;
        }

        public string Message { get; private set; }
        public string Caption { get; private set; }
        public ShowMessageButtons Buttons { get; private set; }
        public ShowMessageImage Image { get; private set; }
        public string CustomImageSource { get; private set; }
        /// <summary>Whether the box offers "don't show again".</summary>
        public bool ShowNotAgain { get; private set; }
        /// <summary>The state of "don't show again"; the handler writes the user's choice back.</summary>
        public bool NotAgain { get; set; }
        /// <summary>
        /// Typed as ShowMessageResult, so it is never null, unlike the other result members.
        /// </summary>
        public ShowMessageResult Result { get; set; }
    }

    public class StringPromptEventArgs : EventArgs
    {
        public StringPromptEventArgs(string title, string prompt, string initialValue)
        {
            Title = title;
            Prompt = prompt;
            InitialValue = initialValue;
        }

        public string Title { get; private set; }
        public string Prompt { get; private set; }
        public string InitialValue { get; private set; }
        /// <summary>
        /// Stays null until a handler answers. MessageService then treats null as cancelled and
        /// returns the initial value.
        /// </summary>
        public StringPromptResults Result { get; set; }
    }

    public class FilePromptEventArgs : EventArgs
    {
        public FilePromptEventArgs(string title, string initialDirectory, string defaultFileName, string filter, string defaultExt)
        {
            Title = title;
            InitialDirectory = initialDirectory;
            DefaultFileName = defaultFileName;
            Filter = filter;
            DefaultExt = defaultExt;
        }

        public string Title { get; private set; }
        public string InitialDirectory { get; private set; }
        public string DefaultFileName { get; private set; }
        public string Filter { get; private set; }
        public string DefaultExt { get; private set; }
        /// <summary>
        /// Null means unanswered. MessageService turns it into a cancelled result with no file.
        /// </summary>
        public FilePromptResults Result { get; set; }
    }

    public class FileSavePromptEventArgs : FilePromptEventArgs
    {
        /// <summary>
        /// Reuses every open-file field and adds the save-only ones. MessageService raises it only
        /// through SaveFilePrompted.
        /// </summary>
        public FileSavePromptEventArgs(string title, string initialDirectory, string defaultFileName, string filter, string defaultExt, bool addExtension, int? filterIndex)
            : base(title, initialDirectory, defaultFileName, filter, defaultExt)
        {
            AddExtension = addExtension;
            FilterIndex = filterIndex;
        }

        public bool AddExtension { get; private set; }
        /// <summary>
        /// Null when the caller gave no index. A cancelled save then reports 0.
        /// </summary>
        public int? FilterIndex { get; private set; }
    }

    public class DirectoryPromptEventArgs : EventArgs
    {
        public DirectoryPromptEventArgs(string startPath, string description, bool showNewFolderButton, Environment.SpecialFolder rootFolder)
        {
            StartPath = startPath;
            Description = description;
            ShowNewFolderButton = showNewFolderButton;
            RootFolder = rootFolder;
        }

        public string StartPath { get; private set; }
        public string Description { get; private set; }
        public bool ShowNewFolderButton { get; private set; }
        public Environment.SpecialFolder RootFolder { get; private set; }
        /// <summary>
        /// Null means unanswered. MessageService turns it into a cancelled result with no path.
        /// </summary>
        public DirectoryPromptResults Result { get; set; }
    }

    public class ColorPromptEventArgs : EventArgs
    {
        public ColorPromptEventArgs(uint originalArgb)
        {
            OriginalArgb = originalArgb;
        }

        /// <summary>The starting colour as 0xAARRGGBB.</summary>
        public uint OriginalArgb { get; private set; }

        public System.Windows.Media.Color OriginalColor
        {
            // In the default unchecked context the cast keeps all 32 bits, so Argb.ToColor can
            // shift the bytes out. For example, 0x80FF8000 gives alpha 0x80, red 0xFF, green 0x80
            // and blue 0x00.
            get { return Project.Argb.ToColor((int)OriginalArgb); }
        }

        /// <summary>
        /// Null means unanswered. MessageService then returns OriginalArgb in a cancelled result.
        /// </summary>
        public ColorPromptResults Result { get; set; }
    }

    /// <summary>What the progress and the working dialog are opened with.</summary>
    public abstract class DialogPromptEventArgs : EventArgs
    {
        /// <summary>
        /// Both dialog kinds open with the same title, text, cancel and modality settings. The
        /// cancel handler is passed through exactly as the caller gave it, and may be null.
        /// </summary>
        protected DialogPromptEventArgs(string title, string text, bool allowCancel, bool isModal, EventHandler cancelHandler)
        {
            Title = title;
            Text = text;
            AllowCancel = allowCancel;
            IsModal = isModal;
            CancelHandler = cancelHandler;
        }

        public string Title { get; private set; }
        public string Text { get; private set; }
        public bool AllowCancel { get; private set; }
        public bool IsModal { get; private set; }
        public EventHandler CancelHandler { get; private set; }
    }

    public class ProgressPromptEventArgs : DialogPromptEventArgs
    {
        public ProgressPromptEventArgs(string title, string text, bool allowCancel, bool isModal, EventHandler cancelHandler)
            : base(title, text, allowCancel, isModal, cancelHandler)
        {
        }

        /// <summary>The dialog the handler opened; the caller drives it.</summary>
        public IProgressDialog ProgressHandler { get; set; }
    }

    public class WorkingPromptEventArgs : DialogPromptEventArgs
    {
        public WorkingPromptEventArgs(string title, string text, bool allowCancel, bool isModal, EventHandler cancelHandler)
            : base(title, text, allowCancel, isModal, cancelHandler)
        {
        }

        /// <summary>The dialog the handler opened; the caller closes it.</summary>
        public IWorkingDialog WorkHandler { get; set; }
    }

    public class CustomDialogPromptEventArgs : EventArgs
    {
        // Kept as object: no WPF type in a field or in the constructor's signature.
        private readonly object control;
        /// <summary>
        /// Stays null until a handler sets Window, and ShowCustomWindow then returns that null.
        /// </summary>
        private object window;

        public CustomDialogPromptEventArgs(string caption, object control, System.Windows.Point? position, System.Windows.Size? size, bool modeless)
        {
            Caption = caption;
            this.control = control;
            Position = position;
            Size = size;
            // ShowCustomDialog passes false and ShowCustomWindow passes true, so this tells the
            // handler which of the two methods asked.
            Modeless = modeless;
        }

        public string Caption { get; private set; }
        /// <summary>
        /// The cast throws InvalidCastException when the view handed to ShowCustomDialog or
        /// ShowCustomWindow is not a WPF Control. A null view reads as null.
        /// </summary>
        public System.Windows.Controls.Control Control { get { return (System.Windows.Controls.Control)control; } }
        public System.Windows.Point? Position { get; private set; }
        public System.Windows.Size? Size { get; private set; }
        /// <summary>True for a window that stays open while the program goes on; the handler returns it in <see cref="Window"/>.</summary>
        public bool Modeless { get; private set; }
        /// <summary>
        /// The handler stores the window it opened here. The setter accepts a WPF Window, while the
        /// field keeps it as object.
        /// </summary>
        public System.Windows.Window Window { get { return (System.Windows.Window)window; } set { window = value; } }

        /// <summary>
        /// Lets MessageService return the stored window as object without casting it to Window.
        /// </summary>
        internal object WindowObject => window;
    }
}
