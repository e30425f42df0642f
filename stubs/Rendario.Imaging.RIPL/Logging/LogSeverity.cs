// Stands in for the maker's log severity enumeration (Rendario.Logging.LogSeverity).
namespace Rendario.Logging
{
    public enum LogSeverity
    {
        Debug,
        Information,
        Warning,
        Error
    }
}
