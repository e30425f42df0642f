/*
 * Choices for handling a duplicate project; None is zero, so it is the default value.
 */
namespace Rendario.Applications.Perseus.ViewModels
{
    public enum DuplicateProjectSolution
    {
        None = 0,
        DoNothing = 1,
        LoadNormally = 2,
        ImportCopy = 3,
        UpdateHistory = 4,
        ImportAsNew = 5,
    }
}
