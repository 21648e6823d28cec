/*
 * Two-valued states for a BLE link and for scanning.
 */
namespace ControlBLE
{
    public enum BleConnectState
    {
        Disconnected = 0, Connected
    }

    public enum BleScanningState
    {
        NotScanning = 0, Scanning
    }
}
