/*
 * Which end of a managed pipe is meant: client or server.
 */
namespace Eldelin
{
    public enum ManagedPipeType
    {
        Client,
        Server,
    }
}
