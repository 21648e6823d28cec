/*
 * Enumerates the six kinds of touch action an event can report.
 */
namespace TouchTracking
{
    public enum TouchActionType
    {
        Entered,
        Pressed,
        Moved,
        Released,
        Exited,
        Cancelled
    }
}
