using System;

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>
    /// Lets plug-ins and back-end parts ask the user something: each call is answered by whatever
    /// handles the program's message service (the screen), and the answer is returned.
    /// The WPF types (Color, Control, Window) stay out of the signatures: a class implementing an
    /// interface method with such a signature cannot be loaded where WPF is missing.
    /// </summary>
    public interface IMessageService
    {
        ShowMessageResult ShowMessage(string message, string caption, ShowMessageButtons buttons = ShowMessageButtons.Ok, ShowMessageImage image = ShowMessageImage.Info);

        /// <summary>Shows a message with a "don't show again" box; <paramref name="notAgain"/> is its state before and after.</summary>
        ShowMessageResult ShowMessage(string message, string caption, ShowMessageButtons buttons, ShowMessageImage image, string customImageSource, ref bool notAgain);

        StringPromptResults PromptForString(string title, string prompt, string initialValue);

        FilePromptResults PromptForOpenFile(string title, string initialDirectory, string defaultFileName, string filter, string defaultExt);

        FilePromptResults PromptForSaveFile(string title, string initialDirectory, string defaultFileName, string filter, string defaultExt, bool addExtension = true, int? filterIndex = null);

        DirectoryPromptResults PromptForDirectory(string startPath, string description, bool showNewFolderButton = true, Environment.SpecialFolder rootFolder = Environment.SpecialFolder.Desktop);

        /// <summary>Asks for a colour, starting from <paramref name="originalArgb"/> (0xAARRGGBB).</summary>
        ColorPromptResults PromptForColor(uint originalArgb);

        IProgressDialog ShowProgressDialog(string title, string text, EventHandler cancelHandler);

        IProgressDialog ShowProgressDialog(string title, string text, bool allowCancel, bool isModal, EventHandler cancelHandler = null);

        IWorkingDialog ShowWorkingDialog(string title, string text, bool allowCancel = false, bool isModal = true, EventHandler cancelHandler = null);

        /// <summary>Shows <paramref name="view"/> (a WPF Control) in a modal dialog and returns when it is closed.</summary>
        void ShowCustomDialog(string caption, object view, System.Windows.Point? position = null, System.Windows.Size? size = null);

        /// <summary>Shows <paramref name="view"/> (a WPF Control) in a modeless window and returns that window (a WPF Window).</summary>
        object ShowCustomWindow(string caption, object view, System.Windows.Point? position = null, System.Windows.Size? size = null);
    }
}
