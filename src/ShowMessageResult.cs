/*
 * Button pressed on a message; Ok is zero, so it is the default value.
 */
namespace Rendario.Applications.Perseus.ViewModels
{
    public enum ShowMessageResult
    {
        Ok = 0,
        Cancel = 1,
        Yes = 2,
        No = 3,
        Custom = 4,
    }
}
