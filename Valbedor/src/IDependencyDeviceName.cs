/*
 * Declares a single-method contract for fetching a device name as a string.
 */
namespace Valbedor
{
    public interface IDependencyDeviceName
    {
        string GetDeviceName();
    }
}
