namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>A "please wait" dialog shown through <see cref="IMessageService"/>.</summary>
    public interface IWorkingDialog
    {
        void UpdateText(string text);
        void Close();
    }
}
