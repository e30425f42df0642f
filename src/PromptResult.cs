/*
 * Outcome of a prompt; Cancel is zero, so a default value means cancel.
 */
namespace Rendario.Applications.Perseus.ViewModels
{
    public enum PromptResult
    {
        Cancel = 0,
        Ok = 1,
    }
}
