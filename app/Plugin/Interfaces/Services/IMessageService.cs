using System;

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>
    /// Lets plug-ins and back-end parts ask the user something: each call is answered by whatever
    /// handles the program's message service (the screen), and the answer is returned.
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

        ColorPromptResults PromptForColor(System.Windows.Media.Color originalColor);

        IProgressDialog ShowProgressDialog(string title, string text, EventHandler cancelHandler);

        IProgressDialog ShowProgressDialog(string title, string text, bool allowCancel, bool isModal, EventHandler cancelHandler = null);

        IWorkingDialog ShowWorkingDialog(string title, string text, bool allowCancel = false, bool isModal = true, EventHandler cancelHandler = null);

        /// <summary>Shows <paramref name="view"/> in a modal dialog and returns when it is closed.</summary>
        void ShowCustomDialog(string caption, System.Windows.Controls.Control view, System.Windows.Point? position = null, System.Windows.Size? size = null);

        /// <summary>Shows <paramref name="view"/> in a modeless window and returns that window.</summary>
        System.Windows.Window ShowCustomWindow(string caption, System.Windows.Controls.Control view, System.Windows.Point? position = null, System.Windows.Size? size = null);
    }
}
