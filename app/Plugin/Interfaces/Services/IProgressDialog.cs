namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>A progress dialog shown through <see cref="IMessageService"/>; it may be driven from any thread.</summary>
    public interface IProgressDialog
    {
        void UpdateProgress(double percentage);
        void UpdateText(string text);
        void Close();
    }
}
