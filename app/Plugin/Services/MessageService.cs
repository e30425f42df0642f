/*
 * Turns each prompt the program makes into an event that a screen can answer. Each method builds
 * the matching event arguments, raises the event, and reads the answer back from those same
 * arguments once every subscriber has returned. All subscribers share one arguments object, so the
 * last one to write a result decides it. When nobody subscribes, or nobody writes a result, each
 * method falls back to a fixed answer: Cancel for questions, the caller's own starting value where
 * there is one, and an UnshownDialog instead of a progress or working dialog.
 */
using System;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>
    /// The program's message service. Each question is raised as an <see cref="IMessageServiceHandler"/>
    /// event on the caller's thread; the subscriber (the screen) writes its answer into the event
    /// arguments, and the answer is returned to the caller. A question nobody answers is cancelled,
    /// and a dialog nobody shows is one that only records what it was told.
    /// </summary>
    public class MessageService : IMessageService, IMessageServiceHandler
    {
        public event EventHandler<MessagePromptEventArgs> MessagePromted;
        public event EventHandler<CustomDialogPromptEventArgs> CustomDialogPrompted;
        public event EventHandler<ColorPromptEventArgs> ColorPrompted;
        public event EventHandler<DirectoryPromptEventArgs> DirectoryPrompted;
        public event EventHandler<FilePromptEventArgs> OpenFilePrompted;
        public event EventHandler<FileSavePromptEventArgs> SaveFilePrompted;
        public event EventHandler<StringPromptEventArgs> StringPrompted;
        public event EventHandler<ProgressPromptEventArgs> ProgressPrompted;
        public event EventHandler<WorkingPromptEventArgs> WorkingPrompted;

        /// <summary>
        /// No "don't show again" box is offered. An unanswered message yields Cancel because
        /// MessagePromptEventArgs starts its result at that value.
        /// </summary>
        public ShowMessageResult ShowMessage(string message, string caption, ShowMessageButtons buttons = ShowMessageButtons.Ok, ShowMessageImage image = ShowMessageImage.Info)
        {
            var e = new MessagePromptEventArgs(message, caption, buttons, image, null, false, false);
            MessagePromted?.Invoke(this, e);
            return e.Result;
        }

        public ShowMessageResult ShowMessage(string message, string caption, ShowMessageButtons buttons, ShowMessageImage image, string customImageSource, ref bool notAgain)
        {
            // The caller's notAgain goes in as the box's starting state, and showNotAgain is true
            // so the box is offered.
            var e = new MessagePromptEventArgs(message, caption, buttons, image, customImageSource, true, notAgain);
            MessagePromted?.Invoke(this, e);
            // The caller gets back whatever the subscriber left in NotAgain. With no subscriber,
            // the value comes back exactly as it was passed in.
            notAgain = e.NotAgain;
            return e.Result;
        }

        public StringPromptResults PromptForString(string title, string prompt, string initialValue)
        {
            var e = new StringPromptEventArgs(title, prompt, initialValue);
            StringPrompted?.Invoke(this, e);
            // A null result counts as cancelled and hands back the caller's initialValue, so
            // callers can use the returned string without checking for null.
            return e.Result ?? new StringPromptResults(PromptResult.Cancel, initialValue);
        }

        public FilePromptResults PromptForOpenFile(string title, string initialDirectory, string defaultFileName, string filter, string defaultExt)
        {
            var e = new FilePromptEventArgs(title, initialDirectory, defaultFileName, filter, defaultExt);
            OpenFilePrompted?.Invoke(this, e);
            // A cancelled open reports no file name and a filter index of 0.
            return e.Result ?? new FilePromptResults(PromptResult.Cancel, null, 0);
        }

        public FilePromptResults PromptForSaveFile(string title, string initialDirectory, string defaultFileName, string filter, string defaultExt, bool addExtension = true, int? filterIndex = null)
        {
            var e = new FileSavePromptEventArgs(title, initialDirectory, defaultFileName, filter, defaultExt, addExtension, filterIndex);
            SaveFilePrompted?.Invoke(this, e);
            // A cancelled save keeps the caller's filterIndex, or 0 when none was given. For
            // example, filterIndex 3 gives a cancelled result carrying 3.
            return e.Result ?? new FilePromptResults(PromptResult.Cancel, null, filterIndex ?? 0);
        }

        public DirectoryPromptResults PromptForDirectory(string startPath, string description, bool showNewFolderButton = true, Environment.SpecialFolder rootFolder = Environment.SpecialFolder.Desktop)
        {
            var e = new DirectoryPromptEventArgs(startPath, description, showNewFolderButton, rootFolder);
            DirectoryPrompted?.Invoke(this, e);
            // A cancelled directory prompt reports no path.
            return e.Result ?? new DirectoryPromptResults(PromptResult.Cancel, null);
        }

        public ColorPromptResults PromptForColor(uint originalArgb)
        {
            var e = new ColorPromptEventArgs(originalArgb);
            ColorPrompted?.Invoke(this, e);
            // Cancelling returns the colour the caller started from, so the caller can apply the
            // result unconditionally.
            return e.Result ?? new ColorPromptResults(PromptResult.Cancel, originalArgb);
        }

        public IProgressDialog ShowProgressDialog(string title, string text, EventHandler cancelHandler)
        {
            // Cancelling is offered only when a cancelHandler is given, and this overload always
            // asks for a modal dialog.
            return ShowProgressDialog(title, text, cancelHandler != null, true, cancelHandler);
        }

        public IProgressDialog ShowProgressDialog(string title, string text, bool allowCancel, bool isModal, EventHandler cancelHandler = null)
        {
            var e = new ProgressPromptEventArgs(title, text, allowCancel, isModal, cancelHandler);
            ProgressPrompted?.Invoke(this, e);
            // Falls back to an UnshownDialog so the caller can report progress and close the
            // dialog the same way whether or not a screen showed anything.
            return e.ProgressHandler ?? new UnshownDialog(title, text);
        }

        public IWorkingDialog ShowWorkingDialog(string title, string text, bool allowCancel = false, bool isModal = true, EventHandler cancelHandler = null)
        {
            var e = new WorkingPromptEventArgs(title, text, allowCancel, isModal, cancelHandler);
            WorkingPrompted?.Invoke(this, e);
            // The same fallback as for progress: the caller always gets a dialog it can close.
            return e.WorkHandler ?? new UnshownDialog(title, text);
        }

        public void ShowCustomDialog(string caption, object view, System.Windows.Point? position = null, System.Windows.Size? size = null)
        {
            // Modeless is false here and nothing is read back, so the caller gets no window.
            CustomDialogPrompted?.Invoke(this, new CustomDialogPromptEventArgs(caption, view, position, size, false));
        }

        public object ShowCustomWindow(string caption, object view, System.Windows.Point? position = null, System.Windows.Size? size = null)
        {
            // Modeless is true. The method returns whatever the subscriber stored in Window, or
            // null when no subscriber set it.
            var e = new CustomDialogPromptEventArgs(caption, view, position, size, true);
            CustomDialogPrompted?.Invoke(this, e);
            return e.WindowObject;
        }

        /// <summary>The dialog handed out when no screen answers: it keeps what it is told.</summary>
        public sealed class UnshownDialog : IProgressDialog, IWorkingDialog
        {
            public UnshownDialog(string title, string text)
            {
                Title = title;
                Text = text;
            }

            public string Title { get; }
            public string Text { get; private set; }
            /// <summary>
            /// Stores the value as given, with no range check, so the last reported progress can be
            /// read back.
            /// </summary>
            public double Progress { get; private set; }
            public bool IsClosed { get; private set; }

            public void UpdateProgress(double percentage) { Progress = percentage; }
            public void UpdateText(string text) { Text = text; }
            /// <summary>
            /// Only marks the dialog closed; later calls to UpdateProgress or UpdateText are still
            /// recorded.
            /// </summary>
            public void Close() { IsClosed = true; }
        }
    }
}
