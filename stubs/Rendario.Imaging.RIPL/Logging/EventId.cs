// Stands in for the maker's log event identifiers (Rendario.Logging.EventId).
namespace Rendario.Logging
{
    /// <summary>Event categories; callers pass the name as the log category.</summary>
    public enum EventId
    {
        Notification,
        InternalError
    }
}
