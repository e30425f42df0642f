/*
 * Icons a message can show; None is zero, so it is the default.
 */
namespace Rendario.Applications.Perseus.ViewModels
{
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
