/*
 * Handles the paired-device side of the device's text protocol. GetPairedDevices sends "?BPL"
 * through the shared Base object and turns each reply row into a BluetoothPairedModel. Connect,
 * disconnect and forget send "#BP…" commands with the address in double quotes. Unsolicited BDC
 * and BDD messages are parsed by the handel… methods and republished through static events, so
 * every subscriber sees them whichever instance received the message.
 */
using System;
using MvvmHelpers;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ControlBLE.Models
{
    public class BluetoothDevicesModel : BaseViewModel
    {
        private Base command;
        StringParser stringParser;

        public BluetoothDevicesModel(Base command)
        {
            this.command = command;
            stringParser = new StringParser();
        }

        public async Task<List<BluetoothPairedModel>> GetPairedDevices()
        {
            List<string> response = await command.GetData("?BPL");

            var DevList = new List<BluetoothPairedModel>();

            // Each row is "<address> <name> <connected flag>". For example, AA:BB "My Phone" 1
            // gives the name My Phone and IsConnected true; any flag other than "0" counts as
            // connected.
            foreach (var row in response)
            {
                var Device = new BluetoothPairedModel();

                var res = stringParser.SmartSplit(row);

                // A blank row ends the scan: the devices gathered so far are returned and any
                // later rows are dropped.
                if (res.Length == 0)
                    return DevList;

                Device.Address = res[0];
                Device.FriendlyName = res[1];
                Device.IsConnected = res[2] != "0";
                // IsBusy comes from BaseViewModel; each new entry starts not busy.
                Device.IsBusy = false;

                DevList.Add(Device);
            }

            return DevList;
        }

        public static event EventHandler<BluetoothPairedModel> DeviceConnectedEvent;

        /// <summary>
        /// Sender and argument are the same object. Because the events are static, handlers stay
        /// attached across instances until they are removed.
        /// </summary>
        public static void RaiseDeviceConnectedEvent(BluetoothPairedModel value) { DeviceConnectedEvent?.Invoke(value, value); }

        public static event EventHandler<string> DeviceDisconnectEvent;

        public static void RaiseDeviceDisconnectEvent(string value) { DeviceDisconnectEvent?.Invoke(value, value); }

        public async Task<bool> ConnectPariedDevice(string addr)
        {
            // For addr AA:BB this sends #BPC "AA:BB".
            string _Command = string.Format("#BPC \"{0}\"", addr);
            return await command.SendCommand(_Command);
        }

        public async Task<bool> DisconnectPariedDevice(string addr)
        {
            string _Command = string.Format("#BPD \"{0}\"" , addr);
            return await command.SendCommand(_Command);
        }

        public async Task<bool> ForgetPairedDevice(string addr)
        {
            string _Command = string.Format("#BPF \"{0}\"", addr);
            return await command.SendCommand(_Command);
        }

        public async Task<bool> ForgetAllPairedDevices()
        {
            // This is the same forget command with no address argument.
            string _Command = string.Format("#BPF");
            return await command.SendCommand(_Command);
        }

        /// <summary>
        /// A BDC message is "&lt;address&gt; &lt;connected flag&gt;". The raised model carries no
        /// friendly name.
        /// </summary>
        public void handelBDC_ResposneParameter(string value)
        {
            var Device = new BluetoothPairedModel();

            var res = stringParser.SmartSplit(value);

            if (res.Length == 0)
                return;

            Device.Address = res[0];
            Device.IsConnected = res[1] != "0";

            RaiseDeviceConnectedEvent(Device);
        }

        /// <summary>
        /// The first token of a BDD message is the address passed to DeviceDisconnectEvent; any
        /// extra tokens are ignored.
        /// </summary>
        public void handelBDD_ResposneParameter(string value)
        {
            var res = stringParser.SmartSplit(value);

            if (res.Length == 0)
                return;

            RaiseDeviceDisconnectEvent(res[0]);
        }
    }
}
