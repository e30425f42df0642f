using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using System;
using System.Linq;
using System.Text;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Rendario.Applications.Perseus.ViewModels {
    /// <summary>
    /// Bridges the plugin-facing message service to the screen: each prompt event is answered by
    /// showing a dialog and writing the outcome back into the event arguments, so the raiser reads
    /// the result once the handler returns.
    /// </summary>
    internal class MessageServiceHandlerViewModel : ViewModelBase {
        // The message service that handles all message events.
        private IMessageServiceHandler MessageServiceHandler { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageServiceHandlerViewModel"/> class.
        /// </summary>
        /// <param name="application">The application.</param>
        public MessageServiceHandlerViewModel(IPerseusApplication application) {
            // If no IMessageServiceHandler is registered this yields null, and Initialize then
            // leaves every prompt event unsubscribed.
            this.MessageServiceHandler = application.ServiceContainer.GetService<IMessageServiceHandler>();
            this.Initialize();
        }

        /// <summary>
        /// Lets a caller supply the handler directly instead of resolving it from the application's
        /// service container.
        /// </summary>
        public MessageServiceHandlerViewModel(IMessageServiceHandler messageService) {
            this.MessageServiceHandler = messageService;
            this.Initialize();
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        private void Initialize() {
            // Subscriptions are never removed, so the handler holds a reference to this view model
            // for as long as the handler itself lives.
            if (this.MessageServiceHandler != null) {
                this.MessageServiceHandler.MessagePromted += new EventHandler<MessagePromptEventArgs>(this.MessageService_MessagePromted);
                this.MessageServiceHandler.CustomDialogPrompted += new EventHandler<CustomDialogPromptEventArgs>(this.MessageServiceHandler_CustomDialogPrompted);
                this.MessageServiceHandler.ColorPrompted += new EventHandler<Plugin.Services.ColorPromptEventArgs>(this.messageService_ColorPrompted);
                this.MessageServiceHandler.DirectoryPrompted += new EventHandler<Plugin.Services.DirectoryPromptEventArgs>(this.MessageService_DirectoryPrompted);
                this.MessageServiceHandler.OpenFilePrompted += new EventHandler<FilePromptEventArgs>(this.MessageService_OpenFilePrompted);
                this.MessageServiceHandler.SaveFilePrompted += new EventHandler<FileSavePromptEventArgs>(this.MessageService_SaveFilePrompted);
                this.MessageServiceHandler.StringPrompted += new EventHandler<Plugin.Services.StringPromptEventArgs>(this.MessageService_StringPrompted);
                this.MessageServiceHandler.ProgressPrompted += new EventHandler<ProgressPromptEventArgs>(this.MessageServiceHandler_ProgressPrompted);
                this.MessageServiceHandler.WorkingPrompted += new EventHandler<WorkingPromptEventArgs>(this.MessageServiceHandler_WorkingPrompted);
            }
        }

        /// <summary>
        /// Handle the MessageServiceHandler.WorkingPrompted event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="Rendario.Applications.Perseus.Plugin.Services.WorkingPromptEventArgs"/> instance containing the event data.</param>
        private void MessageServiceHandler_WorkingPrompted(object sender, WorkingPromptEventArgs e) {
            // The work dialog is built inside Synchronize so that e.WorkHandler is already set
            // when the event raiser resumes and starts reporting through it.
            this.Synchronize(() => e.WorkHandler = WorkingAndProgressViewModel.ShowWorkDialog(e.Title, e.Text, e.AllowCancel, e.IsModal, e.CancelHandler));
        }

        /// <summary>
        /// Handle the MessageServiceHandler.ProgressPrompted event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="Rendario.Applications.Perseus.Plugin.Services.ProgressPromptEventArgs"/> instance containing the event data.</param>
        private void MessageServiceHandler_ProgressPrompted(object sender, ProgressPromptEventArgs e) {
            // Same pattern as the work dialog: the returned progress handler is stored in the
            // event arguments so the raiser can drive and close the dialog.
            this.Synchronize(() => e.ProgressHandler = WorkingAndProgressViewModel.ShowProgressDialog(e.Title, e.Text, e.AllowCancel, e.IsModal, e.CancelHandler));
        }

        /// <summary>
        /// Handle the MessageService.StringPrompted event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="Rendario.Applications.Perseus.Plugin.Services.StringPromptEventArgs"/> instance containing the event data.</param>
        private void MessageService_StringPrompted(object sender, Plugin.Services.StringPromptEventArgs e) {
            // Each prompt result is converted from the view-model type to the plugin interface
            // type, so plugins never see view-model enums.
            this.Synchronize(() => e.Result = this.Convert(this.PromptForString(e.Title, e.Prompt, e.InitialValue)));
        }

        /// <summary>
        /// Handle the MessageService.SaveFilePrompted event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="Rendario.Applications.Perseus.Plugin.Services.FileSavePromptEventArgs"/> instance containing the event data.</param>
        private void MessageService_SaveFilePrompted(object sender, FileSavePromptEventArgs e) {
            // FilterIndex and AddExtension are passed through so the chosen filter comes back in
            // the converted result's SelectedFilterIndex.
            this.Synchronize(() => e.Result = this.Convert(this.PromptForSaveFile(e.Title, e.InitialDirectory, e.DefaultFileName, e.Filter, e.DefaultExt, e.AddExtension, e.FilterIndex)));
        }

        /// <summary>
        /// Handle the MessageService.OpenFilePrompted event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="Rendario.Applications.Perseus.Plugin.Services.FilePromptEventArgs"/> instance containing the event data.</param>
        private void MessageService_OpenFilePrompted(object sender, FilePromptEventArgs e) {
            this.Synchronize(() => e.Result = this.Convert(this.PromptForOpenFile(e.Title, e.InitialDirectory, e.DefaultFileName, e.Filter, e.DefaultExt)));
        }

        /// <summary>
        /// Handle the MessageService.DirectoryPrompted event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="Rendario.Applications.Perseus.Plugin.Services.DirectoryPromptEventArgs"/> instance containing the event data.</param>
        private void MessageService_DirectoryPrompted(object sender, Plugin.Services.DirectoryPromptEventArgs e) {
            this.Synchronize(() => e.Result = this.Convert(this.PromptForDirectory(e.StartPath, e.Description, e.ShowNewFolderButton, e.RootFolder)));
        }

        /// <summary>
        /// Handle the MessageService.ColorPrompted event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="Rendario.Applications.Perseus.Plugin.Services.ColorPromptEventArgs"/> instance containing the event data.</param>
        private void messageService_ColorPrompted(object sender, Plugin.Services.ColorPromptEventArgs e) {
            this.Synchronize(() => e.Result = this.Convert(this.PromptForColor(e.OriginalColor)));
        }

        /// <summary>
        /// Handle the MessageService.MessagePromted event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="Rendario.Applications.Perseus.Plugin.Services.MessagePromptEventArgs"/> instance containing the event data.</param>
        private void MessageService_MessagePromted(object sender, MessagePromptEventArgs e) {
            // Only when the plugin asks for a "do not show again" box is the out overload used, so
            // the user's tick can be written back to e.NotAgain.
            if (e.ShowNotAgain) {
                this.Synchronize(() => {
                    // A local is needed because an event-args property cannot be passed as an out
                    // argument; it starts with the plugin's current NotAgain value.
                    bool notAgain = e.NotAgain;
                    e.Result = this.Convert(this.ShowMessage(e.Message, e.Caption, Convert(e.Buttons), this.Convert(e.Image), e.CustomImageSource, out notAgain, null));
                    e.NotAgain = notAgain;
                });
                return;
            }
            this.Synchronize(() => e.Result = this.Convert(this.ShowMessage(e.Message, e.Caption, Convert(e.Buttons), this.Convert(e.Image), e.CustomImageSource, null)));
        }

        /// <summary>
        /// Handle the MessageServiceHandler.CustomDialogPrompted event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="Rendario.Applications.Perseus.Plugin.Services.CustomDialogPromptEventArgs"/> instance containing the event data.</param>
        private void MessageServiceHandler_CustomDialogPrompted(object sender, CustomDialogPromptEventArgs e) {
            // A modeless request returns the created window in e.Window so the plugin can keep
            // hold of it, while a modal request blocks here and leaves e.Window untouched.
            if (e.Modeless)
            {
                // Unlike the other prompts, neither branch goes through Synchronize, so this
                // handler must already be running on the UI thread.
                e.Window = this.ShowCustomWindow(e.Caption, e.Control, e.Position, e.Size);

                
            }
            else
                this.ShowCustomDialog(e.Caption, e.Control, e.Position, e.Size);
        }


        /// <summary>
        /// Convert from <see cref="PromptResult"/> to <see cref="Rendario.Applications.Perseus.Plugin.Interfaces.Services.PromptResult"/>.
        /// </summary>
        /// <param name="result">The result value to convert.</param>
        /// <returns></returns>
        private Rendario.Applications.Perseus.Plugin.Interfaces.Services.PromptResult Convert(PromptResult result) {
            // Any value other than Ok, including ones added later, maps to Cancel, so an unknown
            // outcome is never reported as acceptance.
            switch (result) {
                case Rendario.Applications.Perseus.ViewModels.PromptResult.Ok:
                    return Perseus.Plugin.Interfaces.Services.PromptResult.Ok;
                case Rendario.Applications.Perseus.ViewModels.PromptResult.Cancel:
                default:
                    return Perseus.Plugin.Interfaces.Services.PromptResult.Cancel;
            }
        }


        /// <summary>
        /// Convert from <see cref="ShowMessageResult"/> to <see cref="Rendario.Applications.Perseus.Plugin.Interfaces.Services.ShowMessageResult"/>.
        /// </summary>
        /// <param name="result">The result value to convert.</param>
        /// <returns></returns>
        private Rendario.Applications.Perseus.Plugin.Interfaces.Services.ShowMessageResult Convert(ShowMessageResult result) {
            // Unmapped results fall through to Cancel, the same conservative default as the
            // PromptResult conversion.
            switch (result) {
                case Rendario.Applications.Perseus.ViewModels.ShowMessageResult.Ok:
                    return Perseus.Plugin.Interfaces.Services.ShowMessageResult.Ok;
                case Rendario.Applications.Perseus.ViewModels.ShowMessageResult.Custom:
                    return Perseus.Plugin.Interfaces.Services.ShowMessageResult.Custom;
                case Rendario.Applications.Perseus.ViewModels.ShowMessageResult.No:
                    return Perseus.Plugin.Interfaces.Services.ShowMessageResult.No;
                case Rendario.Applications.Perseus.ViewModels.ShowMessageResult.Yes:
                    return Perseus.Plugin.Interfaces.Services.ShowMessageResult.Yes;
                default:
                    return Perseus.Plugin.Interfaces.Services.ShowMessageResult.Cancel;
            }
        }


        /// <summary>
        /// Convert from <see cref="ColorPromptResults"/> to <see cref="Rendario.Applications.Perseus.Plugin.Interfaces.Services.ColorPromptResults"/>.
        /// </summary>
        /// <param name="result">The result value to convert.</param>
        /// <returns></returns>
        private Rendario.Applications.Perseus.Plugin.Interfaces.Services.ColorPromptResults Convert(ColorPromptResults result) {
            return new Perseus.Plugin.Interfaces.Services.ColorPromptResults(this.Convert(result.Result), result.Color);
        }


        /// <summary>
        /// Convert from <see cref="DirectoryPromptResults"/> to <see cref="Rendario.Applications.Perseus.Plugin.Interfaces.Services.DirectoryPromptResults"/>.
        /// </summary>
        /// <param name="result">The result value to convert.</param>
        /// <returns></returns>
        private Rendario.Applications.Perseus.Plugin.Interfaces.Services.DirectoryPromptResults Convert(DirectoryPromptResults result) {
            return new Perseus.Plugin.Interfaces.Services.DirectoryPromptResults(this.Convert(result.Result), result.SelectedPath);
        }


        /// <summary>
        /// Convert from <see cref="FilePromptResults"/> to <see cref="Rendario.Applications.Perseus.Plugin.Interfaces.Services.FilePromptResults"/>.
        /// </summary>
        /// <param name="result">The result value to convert.</param>
        /// <returns></returns>
        private Rendario.Applications.Perseus.Plugin.Interfaces.Services.FilePromptResults Convert(FilePromptResults result) {
            return new Perseus.Plugin.Interfaces.Services.FilePromptResults(this.Convert(result.Result), result.SelectedFilename, result.SelectedFilterIndex);
        }


        /// <summary>
        /// Convert from <see cref="StringPromptResults"/> to <see cref="Rendario.Applications.Perseus.Plugin.Interfaces.Services.StringPromptResults"/>.
        /// </summary>
        /// <param name="result">The result value to convert.</param>
        /// <returns></returns>
        private Rendario.Applications.Perseus.Plugin.Interfaces.Services.StringPromptResults Convert(StringPromptResults result) {
            return new Rendario.Applications.Perseus.Plugin.Interfaces.Services.StringPromptResults(this.Convert(result.PromptResult), result.Value);
        }


        /// <summary>
        /// Convert from <see cref="Rendario.Applications.Perseus.Plugin.Interfaces.Services.ShowMessageButtons"/> to <see cref="ShowMessageButtons"/>.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <returns></returns>
        private ShowMessageButtons Convert(Rendario.Applications.Perseus.Plugin.Interfaces.Services.ShowMessageButtons value) {
            // Unmapped button sets, including Ok itself, fall back to a single Ok button.
            switch (value) {
                case Perseus.Plugin.Interfaces.Services.ShowMessageButtons.Custom:
                    return ShowMessageButtons.Custom;
                case Perseus.Plugin.Interfaces.Services.ShowMessageButtons.OkCancel:
                    return ShowMessageButtons.OkCancel;
                case Perseus.Plugin.Interfaces.Services.ShowMessageButtons.None:
                    return ShowMessageButtons.None;
                case Perseus.Plugin.Interfaces.Services.ShowMessageButtons.YesNo:
                    return ShowMessageButtons.YesNo;
                case Perseus.Plugin.Interfaces.Services.ShowMessageButtons.YesNoCancel:
                    return ShowMessageButtons.YesNoCancel;
                default:
                    return ShowMessageButtons.Ok;
            }
        }


        /// <summary>
        /// Convert from <see cref="Rendario.Applications.Perseus.Plugin.Interfaces.Services.ShowMessageImage"/> to <see cref="ShowMessageImage"/>.
        /// </summary>
        /// <param name="value">The value to convert.</param>
        /// <returns></returns>
        private ShowMessageImage Convert(Rendario.Applications.Perseus.Plugin.Interfaces.Services.ShowMessageImage value) {
            // Unmapped images, including Info itself, fall back to the Info image.
            switch (value) {
                case Perseus.Plugin.Interfaces.Services.ShowMessageImage.Custom:
                    return ShowMessageImage.Custom;
                case Perseus.Plugin.Interfaces.Services.ShowMessageImage.Error:
                    return ShowMessageImage.Error;
                case Perseus.Plugin.Interfaces.Services.ShowMessageImage.None:
                    return ShowMessageImage.None;
                case Perseus.Plugin.Interfaces.Services.ShowMessageImage.Question:
                    return ShowMessageImage.Question;
                case Perseus.Plugin.Interfaces.Services.ShowMessageImage.Warning:
                    return ShowMessageImage.Warning;
                default:
                    return ShowMessageImage.Info;
            }
        }
    }
}
