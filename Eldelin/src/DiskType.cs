/*
 * States a disk can be reported in, from missing through transferring.
 */
namespace Eldelin
{
    public enum DiskType
    {
        Missing,
        Unconfigured,
        Formatting,
        Loading,
        Primary,
        Backup,
        Restoring,
        Transferring,
    }
}
