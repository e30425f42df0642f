namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>Outcome of a prompt asked through <see cref="IMessageService"/>.</summary>
    public enum PromptResult
    {
        Cancel = 0,
        Ok = 1,
    }

    /// <summary>The button a message box was closed with.</summary>
    public enum ShowMessageResult
    {
        Ok = 0,
        Cancel = 1,
        Yes = 2,
        No = 3,
        Custom = 4,
    }

    /// <summary>The buttons a message box offers.</summary>
    public enum ShowMessageButtons
    {
        Ok = 0,
        OkCancel = 1,
        YesNo = 2,
        YesNoCancel = 3,
        Custom = 4,
        None = 5,
    }

    /// <summary>The image a message box shows.</summary>
    public enum ShowMessageImage
    {
        None = 0,
        Warning = 1,
        Error = 2,
        Custom = 3,
        Question = 4,
        Info = 5,
    }
}
