/*
 * Button sets a message can offer, including custom buttons or no buttons.
 */
namespace Rendario.Applications.Perseus.ViewModels
{
    public enum ShowMessageButtons
    {
        Ok = 0,
        OkCancel = 1,
        YesNo = 2,
        YesNoCancel = 3,
        Custom = 4,
        None = 5,
    }
}
