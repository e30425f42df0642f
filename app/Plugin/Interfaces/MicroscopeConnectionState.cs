/*
 * Connection states a microscope manager reports through its ConnectionState property.
 */
namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    public enum MicroscopeConnectionState
    {
        NotConnected,
        Connecting,
        Connected
    }
}
