using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>The user-interface parts (edit panels, toolbars ...) that the plug-ins offer.</summary>
    public interface IUIPluginContainer
    {
        /// <summary>Every plug-in control that implements T.</summary>
        IList<T> GetControlInterfaces<T>();
    }
}
