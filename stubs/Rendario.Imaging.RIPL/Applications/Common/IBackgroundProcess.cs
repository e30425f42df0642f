// Stands in for the maker's background process contract (Rendario.Applications.Common.IBackgroundProcess).
namespace Rendario.Applications.Common
{
    public interface IBackgroundProcess
    {
        /// <summary>Asks the running work to stop; it finishes with an OperationCanceledException.</summary>
        void Cancel();
    }
}
