/*
 * Declares a parameterless, void callback type that signals an acquisition has finished.
 */
namespace Rendario.Applications.Perseus.ViewModels
{
    public delegate void AcquireFinishedDelegate();
}
