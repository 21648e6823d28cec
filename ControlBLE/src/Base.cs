/*
 * Runs a line-based text protocol over one BLE characteristic. Connect or ConnectToKnown opens the
 * link, OpenComs subscribes to notifications, and Characteristic_ValueUpdate cuts the incoming
 * bytes into newline-terminated lines for parse. Lines starting with "!" go to the models as
 * notifications. Replies to requests land in the single parserResponse slot, and lines between
 * "*DAF" and "*DAS" are joined into one reply. GetConfig, GetQuery, GetData, SendCommand and
 * SendPNG each send through ActionSendCommand, which takes requestTurn; they then poll
 * parserResponse until the expected reply arrives or a timeout passes, clear the slot and give the
 * turn back. Every received line restarts the PingTimer countdown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ControlBLE.Models;
using MvvmHelpers;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Forms;

namespace ControlBLE
{
    /// <summary>
    /// Instances sort by device name through CompareTo at the end of the class.
    /// </summary>
    public class Base : BaseViewModel, IComparable<Base>
    {
        
        public IService service;
        public IBluetoothLE bluetoothBLE;
        public IDevice currentDevice;
        private ICharacteristic characteristic;
        /// <summary>
        /// Set by OpenComs from RequestMtuAsync(60) and used by SendData as the chunk length in
        /// characters. It stays 0 until OpenComs succeeds, and with 0 SplitIntoParts yields no
        /// parts, so nothing is written.
        /// </summary>
        private int MTUValue;
        private byte[] data;
        private int connectionRetry = 0;
        /// <summary>
        /// Reset to 0 by ConnectToKnown after every attempt, whatever its outcome.
        /// </summary>
        private int reconnectRetry = 0;
        /// <summary>
        /// Holds the outcome of the last Connect or ConnectToKnown call, and each of them returns
        /// it.
        /// </summary>
        private bool IsConnected;
        private bool sendActionResult;

        public event EventHandler<bool> BoolEvent;
        public void BoolMessageEvent(bool value)
        {
            // The bool value is passed both as the sender and as the event argument.
            BoolEvent?.Invoke(value, value);
        }
        bool isGetting = false;
        public bool IsGetting
        {
            get
            {
                return isGetting;
            }
            set
            {
                isGetting = value;
                OnPropertyChanged(nameof(isGetting));
                // Each assignment raises BoolEvent, even when the value does not change.
                BoolMessageEvent(value);
            }
        }

        #region Model

        /// <summary>
        /// Each model is built with a reference to this Base and reaches the link through it; each
        /// setter raises OnPropertyChanged.
        /// </summary>
        public ControlModel ControlModel { get=>controlModel; set { controlModel = value; OnPropertyChanged(nameof(controlModel)); } }
        public ConfigurationModel ConfigurationModel { get => configurationModel; set { configurationModel = value; OnPropertyChanged(nameof(configurationModel)); } }
        public DeviceStatusModel DeviceStatusModel { get => deviceStatusModel; set { deviceStatusModel = value; OnPropertyChanged(nameof(deviceStatusModel)); } }
        public InformationModel InformationModel { get => informationModel; set { informationModel = value; OnPropertyChanged(nameof(informationModel)); } }
        public SourceConfigurationModel SourceConfigurationModel { get => sourceConfigurationModel; set { sourceConfigurationModel = value; OnPropertyChanged(nameof(sourceConfigurationModel)); } }
        public NetworkModel NetworkModel { get => networkModel; set {networkModel = value;  OnPropertyChanged(nameof(networkModel)); } }
        public BluetoothDevicesModel BluetoothDevicesModel { get => bluetoothDevicesModel; set { bluetoothDevicesModel = value; OnPropertyChanged(nameof(bluetoothDevicesModel)); } }
        public UpdateModel UpdateModel { get => updateModel; set { updateModel = value; OnPropertyChanged(nameof(updateModel)); } }


        ControlModel controlModel;
        ConfigurationModel configurationModel;
        DeviceStatusModel deviceStatusModel;
        InformationModel informationModel;
        SourceConfigurationModel sourceConfigurationModel;
        NetworkModel networkModel;
        BluetoothDevicesModel bluetoothDevicesModel;
        UpdateModel updateModel;
        PingTimer pingTimer;
        #endregion

        #region publicproerty
        /// <summary>
        /// True between a "*DAF" line and the next "*DAS" line. While it is set, plain lines are
        /// collected in parserString instead of becoming the reply.
        /// </summary>
        bool foundStart = false;
        string parserResponse = null;
        public CancellationTokenSource tokenSource;
        CancellationToken ct;
        /// <summary>
        /// Accumulates the lines of a "*DAF"…"*DAS" block, each followed by Environment.NewLine,
        /// until "*DAS" publishes them.
        /// </summary>
        readonly StringBuilder parserString = new StringBuilder();
        BleConnectState connectState;
        public BleConnectState ConnectState
        {
            get
            {
                return connectState;
            }
        }
        bool isSending = false;
        // One request at a time, from its write to the end of its reply wait: there is one reply
        // slot and no request ids. ActionSendCommand takes the turn; the request gives it back.
        readonly SemaphoreSlim requestTurn = new SemaphoreSlim(1, 1);
        #endregion


        /// <summary>
        /// Holds the bytes of the current partial line, so a line split across several
        /// notifications is rebuilt before it is parsed.
        /// </summary>
        readonly List<byte> byteList = null;

        public event EventHandler<string> ReceivedEvent;
        public void ReceivedMessageEvent(string value)
        {
            // The received line is passed both as the sender and as the event argument.
            ReceivedEvent?.Invoke(value, value);
        }
        

        public Base()
        {         
            byteList = new List<byte>();
            // The timer is created here, but its countdown only starts when parse first calls
            // Init. GetProductStatus replaces this instance on each successful connect.
            pingTimer = new PingTimer(this);
            ControlModel = new ControlModel(this);
            ConfigurationModel = new ConfigurationModel(this);
            DeviceStatusModel = new DeviceStatusModel(this);
            InformationModel = new InformationModel(this);
            SourceConfigurationModel = new SourceConfigurationModel(this);
            NetworkModel = new NetworkModel(this);
            BluetoothDevicesModel = new BluetoothDevicesModel(this);
            UpdateModel = new UpdateModel(this);

        }



        /// <summary>
        /// Returns false at once for a null device. The 10-second token is passed only to
        /// ConnectToDeviceAsync, so OpenComs and GetProductStatus are not bounded by it. Any
        /// exception ends the attempt with false.
        /// </summary>
        public async Task<bool> Connect(IDevice device)
        {
         
            currentDevice = device;
            if (currentDevice == null)
                return false;

            var cts = new TimeSpan(0, 0, 10);
            using (var cancellationTokenSource = new CancellationTokenSource(cts))
            {
                try
                {
                    await Discovery.adapter.ConnectToDeviceAsync(currentDevice, new ConnectParameters(false, false), cancellationTokenSource.Token);
                
                    if (Device.RuntimePlatform == "Android")
                        await Task.Delay(800);
                    if (await OpenComs())
                    {
                        // Runs three requests in sequence, each one waiting its turn on
                        // requestTurn. IsConnected becomes true only after all three return.
                        await GetProductStatus();
                        IsConnected = true;
                    }
                    else
                        IsConnected = false;
                }
                catch (Plugin.BLE.Abstractions.Exceptions.DeviceConnectionException e)
                {
                    Console.WriteLine("DeviceConnectionException {0}", e);
                    IsConnected = false;
                }
                catch (TaskCanceledException)
                {
                    Console.WriteLine("Connection TimeOut");
                    IsConnected = false;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    IsConnected = false;
                }
            }
            return IsConnected;
        }

        /// <summary>
        /// Connects by device GUID and replaces currentDevice with the device the adapter returns.
        /// It follows the same open-and-query steps as Connect, with a 600 ms Android pause.
        /// </summary>
        public async Task<bool> ConnectToKnown(Guid guid)
        {
            var cts = new TimeSpan(0, 0, 10);
            using (var cancellationTokenSource = new CancellationTokenSource(cts))
            {
                try
                {
                    currentDevice = await Discovery.adapter.ConnectToKnownDeviceAsync(guid, new ConnectParameters(false, false), cancellationTokenSource.Token);

                    if (Device.RuntimePlatform == "Android")
                        await Task.Delay(600);
                    if (await OpenComs())
                    {
                        await GetProductStatus();
                        IsConnected = true;
                    }
                    else
                        IsConnected = false;
                }
                catch (Plugin.BLE.Abstractions.Exceptions.DeviceConnectionException e)
                {
                    Console.WriteLine("DeviceConnectionException {0}", e);
                    IsConnected = false;
                }
                catch (TaskCanceledException)
                {
                    Console.WriteLine("Connection TimeOut");
                    IsConnected = false;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    IsConnected = false;
                }
            }
            reconnectRetry = 0;
            return IsConnected;
        }

        /// <summary>
        /// Steps run in order: the service, then the characteristic, then the ValueUpdated handler
        /// attached before StartUpdatesAsync, then the MTU request. Connected is raised only after
        /// all of these succeed. Any exception returns false without raising a state change.
        /// </summary>
        async Task<bool> OpenComs()
        {
            try
            {
                service = await currentDevice.GetServiceAsync(Guid.Parse(Guids.GUID_Service), default(CancellationToken));
                characteristic = await service.GetCharacteristicAsync(Guid.Parse(Guids.GUID_Characteristic));
                characteristic.ValueUpdated += Characteristic_ValueUpdate;
                await characteristic.StartUpdatesAsync();
                MTUValue = await currentDevice.RequestMtuAsync(60);
                OnConnectStateChanged(BleConnectState.Connected);
            }
            catch (Plugin.BLE.Abstractions.Exceptions.DeviceConnectionException e)
            {
                Console.WriteLine("DeviceConnectionException {0}", e);
                return false;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return false;
            }
            return true;
        }

        async Task GetProductStatus()
        {
            // A fresh timer is created for each connection; its countdown starts at the first
            // parsed reply.
            pingTimer = new PingTimer(this);
            await InformationModel.Query_PID();
            await ConfigurationModel.Config_GetDeviceName();
            await ControlModel.Query_ProductStatus();
        }

        /// <summary>
        /// Only LF (0x0A) ends a line, so a CR sent before it stays at the end of the string. For
        /// example, a notification "*AOK\n*E" emits "*AOK" and keeps "*E" in byteList for the next
        /// notification.
        /// </summary>
        void Characteristic_ValueUpdate(object o, Plugin.BLE.Abstractions.EventArgs.CharacteristicUpdatedEventArgs args)
        {

            var bytes = args.Characteristic.Value;
            foreach (byte data in bytes)
            {
                if (data == 0x0A)
                {
                    var stringBytes = byteList.ToArray();
                    string byteString = Encoding.UTF8.GetString(stringBytes);
                    // Listeners see every line, including "!" notifications and block lines,
                    // before parse routes it.
                    ReceivedMessageEvent(byteString);
                    parse(byteString);
                    byteList.Clear();
                    continue;
                }
                byteList.Add(data);
            }
        }

        /// <summary>
        /// Restarts the ping countdown for every line, including empty ones. The first character
        /// picks the route. Exceptions are swallowed, so a "!" or "*" line shorter than four
        /// characters, such as "*OK", fails at Substring and is dropped.
        /// </summary>
        public void parse(string value)
        {
            pingTimer.Init();
            try
            {

                if (value.Length == 0) return;

                switch (value.Substring(0, 1))
                {
                    case "!":
                        Handle_UnsolicitedResponse(value);
                        break;
                    case "*":
                        Handle_CommandResponse(value);
                        break;
                    default:
                        // A plain line outside a block becomes the reply directly, replacing
                        // whatever was still in the slot.
                        if (foundStart)
                            parserString.Append(value + Environment.NewLine);
                        else
                            parserResponse = value;
                        break;
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Tags are compared after ToUpper, so "*daf" also opens a block. For the lines "*DAF",
        /// "a", "b", "*DAS", the reply becomes "a", newline, "b", newline, "*DAS". The "*DAF" line
        /// itself is not kept, and a "*DAS" with no open block is ignored.
        /// </summary>
        void Handle_CommandResponse(string value)
        {
            var headType = value.Substring(0, 4).ToUpper();
            switch (headType)
            {
                case "*DAF":
                    foundStart = true;
                    break;
                case "*DAS":
                    if (foundStart)
                    {
                        parserString.Append(value);

                        parserResponse = parserString.ToString();

                        parserString.Clear();

                        foundStart = false;
                    }
                    break;
                default:
                    // Any other "*" line, such as "*AOK", "*ERR" or "*CGV…", is a complete reply
                    // on its own.
                    parserResponse = value;
                    break;
            }

        }

        /// <summary>
        /// Handlers receive the line with its four-character tag removed; for example, "!SRCBT"
        /// passes "BT". Unknown tags are ignored. None of these lines touch parserResponse, so they
        /// never satisfy a waiting request.
        /// </summary>
        private void Handle_UnsolicitedResponse(string value)
        {
            string headType = value.Substring(0, 4).ToUpper();
            switch (headType)
            {
                case "!FUP":
                    UpdateModel.handelFUP_ResposneParameter(value.Remove(0, 4));
                    break;
                case "!FUE":
                    UpdateModel.handelFUE_ResposneParameter(value.Remove(0, 4));
                    break;
                case "!WPS":
                    NetworkModel.handelWPS_ResposneParameter(value.Remove(0, 4));
                    break;
                case "!LAN":
                    NetworkModel.handelLAN_ResposneParameter(value.Remove(0, 4));
                    break;
                case "!WAN":
                    NetworkModel.handelWAN_ResposneParameter(value.Remove(0, 4));
                    break;
                case "!BDC":
                    BluetoothDevicesModel.handelBDC_ResposneParameter(value.Remove(0, 4));
                    break;
                case "!BDD":
                    BluetoothDevicesModel.handelBDD_ResposneParameter(value.Remove(0, 4));
                    break;
                case "!BOT":
                    DeviceStatusModel.handelBOT_Notification();
                    break;
                case "!RDY":
                    DeviceStatusModel.handelRDY_Notification();
                    break;
                case "!BYE":
                    DeviceStatusModel.handelBYE_Notification();
                    break;
                case "!OFF":
                    ControlModel.handelOFF_Notification();
                    break;
                case "!SRC":
                    ControlModel.handelSRC_Notification(value.Remove(0, 4));
                    break;
                case "!VMU":
                    ControlModel.handelVMU_Notification(value.Remove(0, 4));
                    break;
                case "!FUS":
                    UpdateModel.handelFUS_ResposneParameter(value.Remove(0, 4));
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Only one request at a time: a call made while another request is in progress waits its
        /// turn. Any exception marks the link Disconnected.
        /// </summary>
        public async Task<bool> ActionSendCommand(string value)
        {
            // The turn taken here is not released in this method. GetConfig, GetQuery, GetData,
            // SendCommand and SendPNG release it after their reply wait, so any other caller of
            // ActionSendCommand must Release it itself, or every later request blocks.
            await requestTurn.WaitAsync();

            if (currentDevice != null)
            {

                if (isSending)
                {
                    return false;
                }

                isSending = true;

                try
                {

                    // The appended newline ends the command line for the device.
                    string input = value + Environment.NewLine;
                    if (Device.RuntimePlatform == "iOS")
                    {
                        // On iOS, SendData runs on a pool thread, and its own result becomes the
                        // return value.
                        await Task.Run(async () =>
                        {
                            sendActionResult = await SendData(input);
                        });
                    }

                    if (Device.RuntimePlatform == "Android")
                    {
                        // On Android, the write is queued on the main thread while a pool thread
                        // blocks on tcs until it finishes. This branch then reports true without
                        // reading SendData's result.
                        sendActionResult = await Task.Run(() =>
                        {
                            var tcs = new TaskCompletionSource<bool>();

                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await SendData(input);
                                tcs.TrySetResult(true);
                            });

                            tcs.Task.Wait();
                            return true;
                        });
                    }
                }
                catch (Plugin.BLE.Abstractions.Exceptions.DeviceConnectionException e)
                {
                    OnConnectStateChanged(BleConnectState.Disconnected);
                    Console.WriteLine("DeviceSendException {0}", e);
                }
                catch (Exception e)
                {
                    OnConnectStateChanged(BleConnectState.Disconnected);
                    Console.WriteLine("SendException {0}", e);
                }
            }
            isSending = false;
            return sendActionResult;


        }

        /// <summary>
        /// Splits the line into MTUValue-character parts and writes them in order. With an MTU of
        /// 60, a 130-character line goes out as 60, 60 and 10 characters. Parts are counted in
        /// characters, not bytes, so multi-byte UTF-8 text makes a chunk longer than MTUValue
        /// bytes. Only the outcome of the last part is returned.
        /// </summary>
        async Task<bool> SendData(string input)
        {
            bool result = false;
            List<string> listString = SplitIntoParts(input, MTUValue);
            foreach (string item in listString)
            {

                data = Encoding.UTF8.GetBytes(item);
                try
                {
      #pragma warning disable IDE0059 
                    var testconvert = Encoding.UTF8.GetString(data);
                    if (Device.RuntimePlatform == "iOS")
                    {
                        int checkTimeMilliseconds = 5000;
                        // The write races a 5-second delay. A write still pending when the delay
                        // wins is not cancelled; it only makes result false.
                        var checkTask = characteristic.WriteAsync(data);
                        if (await Task.WhenAny(checkTask, Task.Delay(checkTimeMilliseconds)) == checkTask)
                        {
                            result = true;
                        }
                        else
                        {
                            result = false;
                        }
                    }

                    // This branch never sets result, so on Android the method returns false unless
                    // an earlier iOS check changed it.
                    if (Device.RuntimePlatform == "Android")
                    {
                        await characteristic.WriteAsync(data);
                    }
                }
                catch (Exception)
                {
                    // A failing part does not stop the loop; later parts are still written.
                    result = false;
                }
            
            }
            return result;
        }

         /// <summary>
         /// Cuts s into consecutive pieces of partLength characters, the last one shorter:
         /// "abcdefg" with 3 gives "abc", "def", "g". A null or empty s, or a partLength of 0 or
         /// less, gives an empty list.
         /// </summary>
         public List<string> SplitIntoParts(string s, int partLength)
        {
            var subStrings = new List<string>();
            if (!string.IsNullOrEmpty(s) && partLength > 0)
                for (var i = 0; i < s.Length; i += partLength)
                    subStrings.Add(s.Substring(i, Math.Min(partLength, s.Length - i)));

            return subStrings;
        }

        /// <summary>
        /// Always returns true; a failure is only logged. Raising Disconnected already unsubscribes
        /// the handler, and the second Unsubscribe is then a no-op removal.
        /// </summary>
        public async Task<bool> Disconnect()
        {
            if (currentDevice != null)
            {
                try
                {
                    await Discovery.adapter.DisconnectDeviceAsync(currentDevice);
                    OnConnectStateChanged(BleConnectState.Disconnected);
                    Unsubscribe();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Disconnect Error: " + e);
                }
            }
            return true;
        }
        void Unsubscribe()
        {
            characteristic.ValueUpdated -= Characteristic_ValueUpdate;
        }



        #region publicEvent
        public event EventHandler<BleConnectState> ConnectStateChanged;

        /// <summary>
        /// Stores the state before notifying listeners. On Disconnected, the notification handler
        /// is detached first, so no more lines reach parse once PingTimer and other listeners
        /// react.
        /// </summary>
        void OnConnectStateChanged(BleConnectState newConnectState)
        {
            connectState = newConnectState;

            if (newConnectState == BleConnectState.Disconnected)
                Unsubscribe();

            ConnectStateChanged?.Invoke(connectState, newConnectState);
        }
        #endregion



        #region GetBLE
        /// <summary>
        /// Clears the slot, sends command plus value, and polls for up to 10 s for a reply starting
        /// with "*CGV" or equal to "*ERR". A reply "*CGVabc" returns "abc", "*ERR" is returned as
        /// is, and a timeout returns null.
        /// </summary>
        public async Task<string> GetConfig(string commnad, string value)
        {
            int timeout = 10000;
            parserResponse = null;
            bool result = await ActionSendCommand(commnad + value);

            if (result == false)
            {
                // SendFailed disconnects, but the wait below still runs until the timeout, and the
                // turn is still released after it.
                pingTimer.SendFailed();
            }

            string GetConfigResult = await MvvmHelpers.Utils.WithTimeout<string>(
                Task.Run<string>(() =>
            {
                string response;
                do
                {
                    if (String.IsNullOrEmpty(parserResponse))
                    {
                        response = ".";
                    }
                    else
                    {
                        if (parserResponse == "*ERR")
                        {
                            return parserResponse;
                        }
                        response = parserResponse ?? "";
                    }
                }
                while (!response.StartsWith("*CGV"));

                return response;
            }), timeout);
            parserResponse = null;
            // Gives back the turn that ActionSendCommand took, after the slot is cleared, so the
            // next request starts with an empty slot.
            requestTurn.Release();
            if (GetConfigResult == null)
                return null;
            if ("*ERR" == GetConfigResult)
                return GetConfigResult;
            
            var resultString = GetConfigResult.Remove(0, 4);
            return resultString;
        }

        /// <summary>
        /// The expected reply tag comes from the query's first four characters, with "?" replaced
        /// by "*": "?PID…" waits for "*PID". PID queries wait 8 s, all others 20 s. A query shorter
        /// than four characters throws at Substring before anything is sent.
        /// </summary>
        public async Task<string> GetQuery(string query)
        {
            int timeout = 20000;

            if (query.StartsWith("?PID"))
            {
                timeout = 8000;
            }

            string headType = query.Substring(0, 4);
            string queryItem = "*" + headType.Remove(0, 1);
            bool result = await ActionSendCommand(query);

            if (result == false)
            {
                pingTimer.SendFailed();
            }

            string ParseResult = await MvvmHelpers.Utils.WithTimeout<string>(Task.Run<string>(() =>
            {
                string itemChecked;

                do
                {
                    if (String.IsNullOrEmpty(parserResponse))
                    {
                        itemChecked = "";
                    }
                    else
                    {
                        if (parserResponse == "*ERR")
                        {
                            return parserResponse;
                        }
                        itemChecked = parserResponse ?? "";
                    }
                }
                while (!itemChecked.StartsWith(queryItem));

                return itemChecked;
            }), timeout);
            // On "*ERR", Remove(0, 4) below returns an empty string, while a timeout returns null.
            parserResponse = null;
            requestTurn.Release();
            

            if (ParseResult == null)
            {
                return null;
            }
                
            return ParseResult.Remove(0, 4);
             
        }

        /// <summary>
        /// Waits up to 10 s for a reply ending in "*DAS", which only a completed "*DAF"…"*DAS"
        /// block produces. It then splits on Environment.NewLine and keeps the lines before "*DAS":
        /// "a", newline, "b", newline, "*DAS" gives ["a", "b"]. A timeout gives an empty list, and
        /// "*ERR" is not checked, so it waits the full 10 s.
        /// </summary>
        public async Task<List<string>> GetData(string commnad)
        {
            List<string> Result = new List<string>();
            bool result = await ActionSendCommand(commnad);

            if (result == false)
            {
                pingTimer.SendFailed();
            }

            var time = DateTime.Now;
#pragma warning restore IDE0059
            string ParseResult = await MvvmHelpers.Utils.WithTimeout<string>(Task.Run<string>(() =>
            {
                string GetDataResultArrray;

                    do
                    {
                        if (String.IsNullOrEmpty(parserResponse))
                        {
                            GetDataResultArrray = "";
                        }
                        else
                        {
                            GetDataResultArrray = parserResponse ?? "";
                        }
                    }
                    while (!GetDataResultArrray.EndsWith("*DAS"));
                               
                return GetDataResultArrray;
            }), 10000);
            if (ParseResult != null) { 
                string[] subs = ParseResult.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                foreach (string sub in subs)
                {
                    if (sub == "*DAS")
                        break;
                    Result.Add(sub);
                }
            }

            parserResponse = null;
            requestTurn.Release();

            return Result;
        }

        /// <summary>
        /// True only for an exact "*AOK" reply. A reply starting with "*ERR" gives false at once,
        /// and a 5-second timeout also gives false. Other replies leave the loop waiting.
        /// </summary>
        public async Task<bool> SendCommand(string cmd)
        {
            bool result = await ActionSendCommand(cmd);
            if (result == false)
            {
                pingTimer.SendFailed();
            }

            bool  ParseResult = await MvvmHelpers.Utils.WithTimeout<bool>(Task.Run<bool>(() =>
            {
                string SendCommandResultArray;
                do
                {
                    if (String.IsNullOrEmpty(parserResponse))
                    {
                        SendCommandResultArray = "";
                    }
                    else
                    {
                        if ((parserResponse ?? "").StartsWith("*ERR"))
                        {
                            return false;
                        }
                        SendCommandResultArray = parserResponse ?? "";
                    }
                }
                while (SendCommandResultArray!= "*AOK");
               
                return true;
            }), 5000);
            parserResponse = null;
            requestTurn.Release();

            if (!ParseResult)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends "#PNG" for PingTimer. If the send fails, it releases the turn itself and returns
        /// false without waiting. Otherwise only an exact "*AOK" within 5 s counts as success,
        /// since "*ERR" is not checked.
        /// </summary>
        public async Task<bool> SendPNG()
        {
            bool result = await ActionSendCommand("#PNG");
            if (result == false)
            {
                requestTurn.Release();
                return false;
            }

             bool ParseResult = await MvvmHelpers.Utils.WithTimeout<bool>(Task.Run<bool>(() =>
            {
                string SendCommandResultArray;
                do
                {
                    if (String.IsNullOrEmpty(parserResponse))
                    {
                        SendCommandResultArray = "";
                    }
                    else
                    {
                        SendCommandResultArray = parserResponse ?? "";
                    }
                }
                while (SendCommandResultArray != "*AOK");

                return true;
            }), 5000);
             parserResponse = null;
             requestTurn.Release();

            if (!ParseResult)
            {
                return false;
            }

            return true;
        }







        #endregion



        public int CompareTo(Base other)
        {
            // An ordinal comparison of device names; a null name sorts before any string.
            return String.Compare(ConfigurationModel.DeviceName, other.ConfigurationModel.DeviceName, StringComparison.Ordinal);
        }

    }
}
