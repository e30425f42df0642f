using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface INavigationSettings
    {
        /// <summary>The last alignment of the navigation camera image, kept machine-wide.</summary>
        TransformHistory NavigationImageAlignment { get; set; }
    }
}
