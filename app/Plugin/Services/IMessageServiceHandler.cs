using System;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>
    /// The screen side of the message service: every question asked through
    /// <see cref="Interfaces.Services.IMessageService"/> is raised here, and the subscriber writes
    /// its answer into the event arguments before returning.
    /// </summary>
    public interface IMessageServiceHandler
    {
        event EventHandler<MessagePromptEventArgs> MessagePromted;
        event EventHandler<CustomDialogPromptEventArgs> CustomDialogPrompted;
        event EventHandler<ColorPromptEventArgs> ColorPrompted;
        event EventHandler<DirectoryPromptEventArgs> DirectoryPrompted;
        event EventHandler<FilePromptEventArgs> OpenFilePrompted;
        event EventHandler<FileSavePromptEventArgs> SaveFilePrompted;
        event EventHandler<StringPromptEventArgs> StringPrompted;
        event EventHandler<ProgressPromptEventArgs> ProgressPrompted;
        event EventHandler<WorkingPromptEventArgs> WorkingPrompted;
    }
}
