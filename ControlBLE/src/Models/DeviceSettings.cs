/*
 * Declares DeviceSettings as a class with no members, so it holds no state or behaviour.
 */
namespace ControlBLE.Models
{
    public class DeviceSettings
    {
    }
}
