// Replacement for the Plugin.BLE package, which is not served: only the types and members that
// ControlBLE (005) and the app (003) call. Behind them sits the radio in Radio.cs, which finds the
// stand-in streamers of StandInStreamer.cs.
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        static readonly Lazy<IBluetoothLE> current = new Lazy<IBluetoothLE>(() => new BluetoothLE());

        public static IBluetoothLE Current => current.Value;

        sealed class BluetoothLE : IBluetoothLE
        {
            public IAdapter Adapter { get; } = Radio.Instance;
        }
    }
}

namespace Plugin.BLE.Abstractions
{
    public struct ConnectParameters
    {
        /// <summary>The stand-in radio connects the same way whatever is asked.</summary>
        public ConnectParameters(bool autoConnect = false, bool forceBleTransport = false)
        {
        }
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public enum ScanMode
    {
        LowLatency
    }

    public interface IBluetoothLE
    {
        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        /// <summary>Milliseconds a scan runs before it ends by itself.</summary>
        int ScanTimeout { get; set; }
        ScanMode ScanMode { get; set; }
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default);
        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        int Rssi { get; }
        Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default);
        Task<int> RequestMtuAsync(int requestValue);
    }

    public interface IService
    {
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        byte[] Value { get; }
        Task StartUpdatesAsync();
        Task<bool> WriteAsync(byte[] data);
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; internal set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public ICharacteristic Characteristic { get; internal set; }
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    public class DeviceConnectionException : Exception
    {
        internal DeviceConnectionException(Guid deviceId, string deviceName, string message) : base(message)
        {
        }
    }
}

namespace Plugin.BLE.Abstractions.Extensions
{
    public static class AdapterExtension
    {
        /// <summary>Scans for devices that advertise one of serviceUuids; ends at ScanTimeout, on cancel or StopScanningForDevicesAsync.</summary>
        public static Task StartScanningForDevicesAsync(this IAdapter adapter, Guid[] serviceUuids, CancellationToken cancellationToken)
        {
            return ((Radio)adapter).Scan(serviceUuids, cancellationToken);
        }
    }
}
