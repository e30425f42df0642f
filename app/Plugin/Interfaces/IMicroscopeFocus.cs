using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    public interface IMicroscopeFocus
    {
        /// <summary>Whether the focus can be driven to a plane of <paramref name="tileLayer"/>'s Z-stack.</summary>
        bool CanSetFocusFromZStack(ITileLayer tileLayer);

        void SetCurrentFocus(object sender, Length focus);
    }
}
