/*
 * Lists the alignment modes; Off is an alias with None's value, zero, so the two compare equal.
 */
namespace Rendario.Applications.Perseus.ViewModels
{
    public enum AlignmentMode
    {
        None = 0,
        Off = None,
        Local = 1,
        Global = 2,
        Align = 3,
        Holder = 4,
    }
}
