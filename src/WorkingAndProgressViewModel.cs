/*
 * One view model serves both the working dialog and the progress dialog. The static factories
 * build an instance and ask the view to show it through the inherited request methods. Callers
 * then report progress through UpdateText, UpdateProgress and Close, each of which wraps its
 * change in the base class's Asynchronize. The user's cancel goes through CancelCommand, which
 * raises Cancelled to the handler attached at construction. Closing sets Closed and then raises
 * CloseRequested, which the view listens to.
 */
using System;
using System.Threading;
using System.Windows.Input;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.ViewModels
{
    public class WorkingAndProgressViewModel : ViewModelBase, IProgressDialog, IWorkingDialog
    {
        #region privates

        private string text;
        private string title;
        private double progress;
        private EventHandler closeRequested;

        #endregion

        #region IWorkingDialog Static Functions

        /// <summary>
        /// The cancel handler is attached in the constructor before the dialog is shown, so a
        /// cancel from the first moment reaches it.
        /// </summary>
        public static IWorkingDialog ShowWorkDialog(string title, string text, bool allowCancel, bool isModal = true, EventHandler cancelHandler = null)
        {
            var vm = new WorkingAndProgressViewModel(title, text, allowCancel, cancelHandler);
            vm.ShowWorkingDialog(isModal);
            return vm;
        }

        #endregion

        #region IProgressDialog Static Functions

        public static IProgressDialog ShowProgressDialog(string title, string text, bool allowCancel, bool isModal = true, EventHandler cancelHandler = null)
        {
            var vm = new WorkingAndProgressViewModel(title, text, allowCancel, cancelHandler);
            vm.ShowProgressDialog(isModal);
            return vm;
        }

        #endregion

        public WorkingAndProgressViewModel(string title, string text, bool allowCancel, EventHandler cancelHandler)
        {
            // Progress has no equality check, so this assignment raises a change notification even
            // during construction.
            Progress = 0;
            Title = title;
            Text = text;
            CancelEnabled = allowCancel;
            // A null cancelHandler is skipped, and the dialog then has no cancel subscriber unless
            // one is added later.
            if (cancelHandler != null)
                Cancelled += cancelHandler;
        }

        private void ShowWorkingDialog(bool isModal)
        {
            OnRequestShowWorking(this, isModal);
        }

        private void ShowProgressDialog(bool isModal)
        {
            OnRequestShowProgress(this, isModal);
        }

        public string Text
        {
            get { return text; }
            set
            {
                if (text != value)
                {
                    text = value;
                    OnPropertyChanged("Text");
                }
            }
        }

        public string Title
        {
            get { return title; }
            set
            {
                if (title != value)
                {
                    title = value;
                    OnPropertyChanged("Title");
                }
            }
        }

        /// <summary>
        /// There is no equality check and no range check: assigning 50 twice raises two
        /// notifications, and any double, even 150 or a negative value, is stored as is.
        /// </summary>
        public double Progress
        {
            get { return progress; }
            set
            {
                progress = value;
                OnPropertyChanged("Progress");
            }
        }

        public bool Closed { get; private set; }

        /// <summary>
        /// Closed is set before the event fires, so handlers already see it as true. Calling this
        /// twice raises CloseRequested twice.
        /// </summary>
        public void CloseDialog()
        {
            Closed = true;
            OnClose();
        }

        private void OnClose()
        {
            // Copying the field first means that a handler removed on another thread between the
            // check and the call cannot null the invocation.
            EventHandler handler = closeRequested;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Each accessor reads the current delegate, builds the combined or reduced list, and
        /// stores it only if the field is still the value it read, retrying otherwise. If two
        /// threads add handlers at once, the loser of the compare sees the new list and retries, so
        /// neither handler is lost.
        /// </summary>
        public event EventHandler CloseRequested
        {
            add
            {
                EventHandler comparand;
                EventHandler original;

                do
                {
                    original = closeRequested;
                    comparand = (EventHandler)Delegate.Combine(original, value);
                }
                while (original != Interlocked.CompareExchange(ref closeRequested, comparand, original));
            }
            remove
            {
                EventHandler comparand;
                EventHandler original;

                do
                {
                    original = closeRequested;
                    comparand = (EventHandler)Delegate.Remove(original, value);
                }
                while (original != Interlocked.CompareExchange(ref closeRequested, comparand, original));
            }
        }

        #region CancelEnabled

        private bool cancelEnabled;

        public bool CancelEnabled
        {
            get { return cancelEnabled; }
            set
            {
                if (cancelEnabled != value)
                {
                    cancelEnabled = value;
                    OnPropertyChanged("CancelEnabled");
                }
            }
        }

        #endregion

        #region CancelCommand

        private ICommand cancelCommand;

        public ICommand CancelCommand
        {
            // The command is created on first read and reused after that. It is given only an
            // execute action.
            get { return cancelCommand ?? (cancelCommand = new RelayCommand(param => OnCancel())); }
        }

        private void OnCancel()
        {
            // Local copy for the same reason as in OnClose, since Cancelled is a field-like event.
            EventHandler handler = Cancelled;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        #endregion

        public event EventHandler Cancelled;

        /// <summary>
        /// The parameter hides the field. Assigning through the Text property inside the lambda
        /// keeps the change notification.
        /// </summary>
        public void UpdateText(string text)
        {
            Asynchronize(() => { Text = text; });
        }

        public void Close()
        {
            Asynchronize(() => { CloseDialog(); });
        }

        public void UpdateProgress(double percentage)
        {
            // The percentage is passed through without clamping.
            Asynchronize(() => { Progress = percentage; });
        }
    }
}
