/*
 * Scans for BLE devices that advertise the discovery service and publishes each acceptable one
 * through FoundBLEDevice and DeviceFoundEvent. StartScan also sets the shared adapter that Base
 * uses for connecting and disconnecting, so it must run before any connect.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Extensions;
using System.Threading;

namespace ControlBLE
{
    public static class Discovery
    {
        /// <summary>
        /// Assigned only by StartScan; it stays null until the first scan.
        /// </summary>
        public static IAdapter adapter;
        /// <summary>
        /// 扫描状态的实现结果
        /// </summary>
        static BleScanningState scanningState;
        public static BleScanningState ScanningState
        {
            get
            {
                return scanningState;
            }
        }

        public static event EventHandler<BleScanningState> ScanningStateChanged;
        static void OnScanningStateChanged(BleScanningState value)
        {
            scanningState = value;
            // The new state is passed both as the sender and as the event argument.
            ScanningStateChanged?.Invoke(value, value);


        }

        // 发现外设列表
        static List<IDevice> deviceList;

        // 查找到的外设
        static IDevice foundBLEDevice;
        public static event EventHandler<IDevice> DeviceFoundEvent;
        public static void DeviceFoundMessageEvent(IDevice value)
        {
            DeviceFoundEvent?.Invoke(value, value);
        }
        public static IDevice FoundBLEDevice
        {
            get
            {
                return foundBLEDevice;
            }
            set
            {
                foundBLEDevice = value;
                // Every assignment raises DeviceFoundEvent, so one device can be reported more
                // than once during a scan.
                DeviceFoundMessageEvent(value);
            }
        }

        /// <summary>
        /// Awaits until the scan ends by its 45-second timeout or by token. The handler is attached
        /// for each scan and detached in finally, together with the NotScanning state, even when
        /// the scan throws. Errors are only logged, and the method always returns true.
        /// </summary>
        public static async Task<bool> StartScan(CancellationToken token)
        {

            try
            {
                deviceList = new List<IDevice>();
                scanningState = BleScanningState.NotScanning;
                adapter = CrossBluetoothLE.Current.Adapter;
                //扫描时间45秒
                adapter.ScanTimeout = 45000;
                adapter.ScanMode = ScanMode.LowLatency;
                OnScanningStateChanged(BleScanningState.Scanning);
                //扫描到设备的时候回调

                adapter.DeviceDiscovered += Adapter_DeviceDiscovered;

                //搜索指定Service
                await adapter.StartScanningForDevicesAsync(new Guid[] { Guid.Parse(Guids.GUID_Discovery) }, token);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            finally
            {
                OnScanningStateChanged(BleScanningState.NotScanning);
                if (adapter != null)
                    adapter.DeviceDiscovered -= Adapter_DeviceDiscovered;
            }

            return true;
        }

        /// <summary>
        /// Does nothing before the first StartScan, since adapter is null until then.
        /// </summary>
        public static async void StopScan()
        {
            if (adapter == null)
                return;
            await adapter.StopScanningForDevicesAsync();
            OnScanningStateChanged(BleScanningState.NotScanning);
            adapter.DeviceDiscovered -= Adapter_DeviceDiscovered;
        }
        static void Adapter_DeviceDiscovered(object sender, DeviceEventArgs a)
        {

            if (deviceList.Contains(a.Device))
                return;

            //信号强度低于-78的设备过滤
            if (a.Device.Rssi < -78)
                return;

            FoundBLEDevice = a.Device;
        }
    }
}
