namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>
    /// One arrangement of the main window's panels, offered by <see cref="ILayoutService"/>.
    /// Layouts are compared by reference.
    /// </summary>
    public sealed class WindowLayout
    {
        public WindowLayout(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
