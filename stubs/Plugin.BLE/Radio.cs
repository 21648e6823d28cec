// The radio of the Plugin.BLE replacement: the adapter, the devices it finds, their GATT service
// and characteristic. What it finds are the stand-in streamers of StandInStreamer.cs; which ones
// are in range is the setting PLUGIN_BLE_STREAMERS (see StandInStreamer.FromSetting).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE
{
    internal sealed class Radio : IAdapter
    {
        internal static readonly Radio Instance = new Radio();

        /// <summary>The streamers in range of this radio.</summary>
        internal List<StandInStreamer> Streamers = StandInStreamer.FromSetting(Environment.GetEnvironmentVariable("PLUGIN_BLE_STREAMERS"));

        CancellationTokenSource scan;

        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public int ScanTimeout { get; set; } = 10000;
        public ScanMode ScanMode { get; set; }

        /// <summary>Reports each streamer advertising one of serviceUuids once, then listens on until the timeout, a cancel or a stop.</summary>
        internal async Task Scan(Guid[] serviceUuids, CancellationToken cancellationToken)
        {
            var run = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            Interlocked.Exchange(ref scan, run)?.Cancel();
            try
            {
                // All streamers are reported together 20 ms after the scan starts, while a real
                // radio reports each device as its advertisement arrives.
                await Task.Delay(20, run.Token);
                foreach (var streamer in Streamers.ToArray())
                    if (Array.IndexOf(serviceUuids, StandInStreamer.AdvertisedService) >= 0)
                        DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = streamer.Peripheral });
                await Task.Delay(ScanTimeout, run.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }

        public Task StopScanningForDevicesAsync()
        {
            Interlocked.Exchange(ref scan, null)?.Cancel();
            return Task.CompletedTask;
        }

        public Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
        {
            Connect(((Peripheral)device).Streamer, cancellationToken);
            return Task.CompletedTask;
        }

        public Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
        {
            var streamer = Streamers.Find(s => s.Id == deviceGuid);
            if (streamer == null)
                throw new DeviceConnectionException(deviceGuid, null, "No device with this id in range");
            Connect(streamer, cancellationToken);
            return Task.FromResult<IDevice>(streamer.Peripheral);
        }

        void Connect(StandInStreamer streamer, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Streamers.Contains(streamer))
                throw new DeviceConnectionException(streamer.Id, streamer.Name, "Device out of range");
            streamer.Peripheral.Connected = true;
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            var peripheral = (Peripheral)device;
            peripheral.Connected = false;
            peripheral.Characteristic.Notifying = false;
            return Task.CompletedTask;
        }
    }

    internal sealed class Peripheral : IDevice
    {
        internal readonly StandInStreamer Streamer;
        internal readonly Characteristic Characteristic;
        internal volatile bool Connected;
        readonly Service service;

        internal Peripheral(StandInStreamer streamer)
        {
            Streamer = streamer;
            Characteristic = new Characteristic(streamer);
            service = new Service(Characteristic);
        }

        public Guid Id => Streamer.Id;
        public string Name => Streamer.Name;
        public int Rssi => Streamer.Rssi;

        public Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default)
        {
            if (!Connected)
                throw new DeviceConnectionException(Id, Name, "Not connected");
            return Task.FromResult<IService>(id == StandInStreamer.Service ? service : null);
        }

        /// <summary>The MTU both sides agree on: the smaller of the request and the streamer's own.</summary>
        public Task<int> RequestMtuAsync(int requestValue)
        {
            Streamer.Mtu = Math.Min(requestValue, StandInStreamer.MaxMtu);
            return Task.FromResult(Streamer.Mtu);
        }
    }

    internal sealed class Service : IService
    {
        readonly Characteristic characteristic;

        internal Service(Characteristic characteristic) => this.characteristic = characteristic;

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id)
        {
            return Task.FromResult<ICharacteristic>(id == StandInStreamer.Characteristic ? characteristic : null);
        }
    }

    internal sealed class Characteristic : ICharacteristic
    {
        readonly StandInStreamer streamer;
        readonly object gate = new object();
        internal volatile bool Notifying;

        internal Characteristic(StandInStreamer streamer) => this.streamer = streamer;

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        public byte[] Value { get; private set; }

        public Task StartUpdatesAsync()
        {
            Notifying = true;
            return Task.CompletedTask;
        }

        public Task<bool> WriteAsync(byte[] data)
        {
            if (!streamer.Peripheral.Connected)
                throw new DeviceConnectionException(streamer.Id, streamer.Name, "Not connected");
            // The write always reports true once the data is handed to the streamer; it fails only
            // when the peripheral is not connected.
            streamer.Receive(data);
            return Task.FromResult(true);
        }

        /// <summary>One notification at a time: Value holds the chunk while the handlers run.</summary>
        internal void Notify(byte[] chunk)
        {
            lock (gate)
            {
                if (!Notifying)
                    return;
                Value = chunk;
                ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs { Characteristic = this });
            }
        }
    }
}
