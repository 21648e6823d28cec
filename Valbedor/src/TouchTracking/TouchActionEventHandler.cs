/*
 * Delegate signature for handlers that receive a touch action together with its event arguments.
 */
namespace TouchTracking
{
    public delegate void TouchActionEventHandler(object sender, TouchActionEventArgs args);
}
