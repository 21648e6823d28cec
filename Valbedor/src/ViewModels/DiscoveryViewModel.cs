/*
 * Tracks networked devices reported by the Eldelin device tracker and drives the screens that
 * list, read, change and restart them. Discovery callbacks feed FoundDev and LostDev, which keep a
 * sorted private list and copy it into the bound DeviceList on the main thread. Picking a device
 * pushes the configuration page and calls GetDeviceConfig, which picks a request by
 * ConfigurationType and fills the one shared configItem from the reply. StoreConfig later reads
 * configItem and _currentdev to send changes back, either as a config_validate then config_set
 * pair or as one Transaction of command items. StoreComplete, Reboot and Shutdown end by popping
 * the page and calling CloseConfig, which resets that shared state for the next device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using MvvmHelpers;
using System.Windows.Input;
using System.Threading.Tasks;

using Eldelin;
using Eldelin.IPNP;
using Valbedor.Views;
using Xamarin.Essentials;
using Valbedor.Models;
using System.Collections.ObjectModel;
using Valbedor.Utils;
using System.Threading;

namespace Valbedor.ViewModels
{
    /// <summary>
    /// View model for both the discovered-device list and the per-device configuration view. One
    /// instance holds the state of both, so only one device can be under configuration at a time.
    /// </summary>
    public class DiscoveryViewModel : MvvmHelpers.BaseViewModel
    {
        /// <summary>
        /// Device whose settings are open. GetDeviceConfig sets it; StoreConfig, Reboot and
        /// Shutdown read it; CloseConfig sets it back to null. Calling any of those three while it
        /// is null throws a NullReferenceException.
        /// </summary>
        private Eldelin.Dev _currentdev;
        public AppTimer displayTimer;
        public Thread thread;
        public string SelectedItemText { private set; get; }

        private string my_id { get { return MyDeviceID.ToString(); } }
        /// <summary>
        /// Static, so every instance of this view model shares one identity per app run; a new Guid
        /// is made each time the app starts. It is the source ID on every request this class sends
        /// and is registered with IO in the constructor.
        /// </summary>
        public static Eldelin.IPNP.Device MyDeviceID = new Eldelin.IPNP.Device(Guid.NewGuid());

        /// <summary>
        /// These commands are created once in the constructor; the Command&lt;Dev&gt; ones take the
        /// device from the command parameter.
        /// </summary>
        public ICommand StoreConfigCommand { private set; get; }
        public ICommand CloseConfigCommand { private set; get; }
        public ICommand RebootCommand { private set; get; }
        public ICommand ShutdownCommand { private set; get; }
        public ICommand WebConfigCommand { private set; get; }
        public ICommand DeviceManagerSelected_Command { private set; get; }

        /// <summary>
        /// Static event raised whenever FoundDevice is assigned, including when the same device is
        /// assigned again.
        /// </summary>
        public static event EventHandler<Dev> FoundDeviceEvent;
        public static void FoundDeviceMessageEvent(Dev value)
        {
            // Copying the delegate to a local first means a subscriber that detaches between the
            // null check and the call cannot cause a null invocation. The device is passed both as
            // sender and as event argument.
            var handler = FoundDeviceEvent;
            handler?.Invoke(value, value);
        }

        private static Dev _FoundDevice;
        /// <summary>
        /// Assigning this property is how the event is raised: the setter stores the device and
        /// then fires FoundDeviceEvent, so subscribers can also read the latest device from the
        /// getter.
        /// </summary>
        public static Dev FoundDevice
        {
            get
            {
                return _FoundDevice;
            }
            set
            {
                _FoundDevice = value;
                FoundDeviceMessageEvent(value);
            }
        }

        /// <summary>
        /// Counterpart of FoundDeviceEvent for devices that have gone away, raised the same way
        /// through the LostDevice setter.
        /// </summary>
        public static event EventHandler<Dev> LostDeviceEvent;
        public static void LostDeviceMessageEvent(Dev value)
        {
            var handler = LostDeviceEvent;
            handler?.Invoke(value, value);
        }

        private static Dev _LostDevice;
        /// <summary>
        /// Same pattern as FoundDevice: assigning stores the value and raises LostDeviceEvent.
        /// Nothing in this class assigns it; LostDev only edits the lists.
        /// </summary>
        public static Dev LostDevice
        {
            get
            {
                return _LostDevice;
            }
            set
            {
                _LostDevice = value;
                LostDeviceMessageEvent(value);
            }
        }

        /// <summary>
        /// Working copy of the discovered devices. It is edited directly by the tracker callbacks
        /// and kept sorted; DeviceList only ever receives snapshots of it.
        /// </summary>
        private List<Dev> _devList;

        private ObservableRangeCollection<Dev> _DeviceList;
        /// <summary>
        /// Bound list of devices. It is replaced as a whole from _devList through ReplaceRange,
        /// never edited item by item.
        /// </summary>
        public ObservableRangeCollection<Dev> DeviceList
        {
            get { return _DeviceList; }
            set
            {
                _DeviceList = value;
                OnPropertyChanged(nameof(DeviceList));
            }
        }

        private ConfigItems _configItem;
        /// <summary>
        /// The one settings object for the device being configured. Reply callbacks in
        /// GetDeviceConfig write into it, StoreConfig reads it, and CloseConfig swaps in a fresh
        /// instance.
        /// </summary>
        public ConfigItems configItem
        {
            get { return _configItem; }
            set {
                _configItem = value;
                OnPropertyChanged(nameof(configItem));
            }
        }

        private ObservableCollection<Dev> _deviceSettings;
        /// <summary>
        /// Each device opened in GetDeviceConfig is added here.
        /// </summary>
        public ObservableCollection<Dev> DeviceSettings
        {
            get { return _deviceSettings; }
            set
            {
                _deviceSettings = value;
                OnPropertyChanged(nameof(DeviceSettings));
            }
        }

        private ObservableCollection<ConfigItems> _vals;
        /// <summary>
        /// Holds configItem for the device types whose reply handlers add it; the audio endpoint
        /// branches leave it untouched.
        /// </summary>
        public ObservableCollection<ConfigItems> Vals
        {
            get { return _vals; }
            set
            {
                _vals = value;
                OnPropertyChanged(nameof(Vals));
            }
        }

        private List<string> sysProdAddress;
        /// <summary>
        /// Choices for the system and product address pickers. Position 0 is "1A", so a list index
        /// is the device's numeric address minus one.
        /// </summary>
        public List<string> SysProdAddress
        {
            get { return sysProdAddress; }
            set
            {
                sysProdAddress = value;
                OnPropertyChanged(nameof(SysProdAddress));
            }
        }

        private List<string> sourceNumber;
        /// <summary>
        /// Source names whose list index is the device's source number itself, because position 0
        /// is the "Select a Source" placeholder. A source number of 4 is index 4, "TV".
        /// </summary>
        public List<string> SourceNumber
        {
            get { return sourceNumber; }
            set
            {
                sourceNumber = value;
                OnPropertyChanged(nameof(SourceNumber));
            }
        }

        private Dev _managerSelectedItem;
        /// <summary>
        /// Selecting an item in the device list opens its configuration; the selection is then
        /// cleared.
        /// </summary>
        public Dev ManagerSelectedItem
        {
            get
            {
                return _managerSelectedItem;
            }
            set
            {
                _managerSelectedItem = value;
                OnPropertyChanged(nameof(ManagerSelectedItem));
                // Only a non-null value opens a device, which stops the recursion below: setting
                // null re-enters this setter, raises PropertyChanged and does nothing else.
                if (_managerSelectedItem != null)
                {
                    ConfigureDevice(_managerSelectedItem);
                    // Clearing the selection makes a later pick of the same device a change again,
                    // so it can be opened a second time.
                    ManagerSelectedItem = null;
                }
            }
        }

        private bool showConfig;
        /// <summary>
        /// Set true once GetDeviceConfig has a device; CloseConfig sets it false again.
        /// </summary>
        public bool ShowConfig
        {
            get { return showConfig; }
            set
            {
                showConfig = value;
                OnPropertyChanged(nameof(ShowConfig));
            }
        }

        private bool hasProperties = false;
        /// <summary>
        /// The Has* flags and NothingToConfigure pick which parts of the configuration view apply
        /// to the current device. GetDeviceConfig sets them per ConfigurationType and CloseConfig
        /// clears them all.
        /// </summary>
        public bool HasProperties
        {
            get { return hasProperties; }
            set
            {
                hasProperties = value;
                OnPropertyChanged(nameof(HasProperties));
            }
        }

        private bool hasAudioOptions = false;
        public bool HasAudioOptions
        {
            get { return hasAudioOptions; }
            set
            {
                hasAudioOptions = value;
                OnPropertyChanged(nameof(HasAudioOptions));
            }
        }

        private bool hasNetworkOptions = false;
        public bool HasNetworkOptions
        {
            get { return hasNetworkOptions; }
            set
            {
                hasNetworkOptions = value;
                OnPropertyChanged(nameof(HasNetworkOptions));
            }
        }

        private bool hasWebConfig = false;
        public bool HasWebConfig
        {
            get { return hasWebConfig; }
            set
            {
                hasWebConfig = value;
                OnPropertyChanged(nameof(HasWebConfig));
            }
        }

        private bool hasAction = false;
        public bool HasAction
        {
            get { return hasAction; }
            set
            {
                hasAction = value;
                OnPropertyChanged(nameof(HasAction));
            }
        }

        private bool nothingToConfigure = false;
        public bool NothingToConfigure
        {
            get { return nothingToConfigure; }
            set
            {
                nothingToConfigure = value;
                OnPropertyChanged(nameof(NothingToConfigure));
            }
        }

        private string deviceModel;
        /// <summary>
        /// DeviceModel, DeviceSerial and DeviceIP are filled on the main thread from the device at
        /// the start of GetDeviceConfig. DeviceIP is the address ShowWebConfig opens.
        /// </summary>
        public String DeviceModel
        {
            get { return deviceModel; }
            set
            {
                deviceModel = value;
                OnPropertyChanged(nameof(DeviceModel));
            }
        }

        private string deviceSerial;
        public String DeviceSerial
        {
            get { return deviceSerial; }
            set
            {
                deviceSerial = value;
                OnPropertyChanged(nameof(DeviceSerial));
            }
        }

        private string deviceIP = "";
        public String DeviceIP
        {
            get { return deviceIP; }
            set
            {
                deviceIP = value;
                OnPropertyChanged(nameof(DeviceIP));
            }
        }

        /// <summary>
        /// Settings the device rejected in the last config_validate reply, keyed by setting name
        /// with the device's message as value. Cleared at the start of each reply handler, so only
        /// the latest attempt counts.
        /// </summary>
        private Dictionary<string, string> _errors = new Dictionary<string, string>();

        private bool _isSearching = true;
        /// <summary>
        /// Starts true.
        /// </summary>
        public bool IsSearching
        {
            get { return _isSearching; }
            set
            {
                _isSearching = value;
                OnPropertyChanged(nameof(IsSearching));
            }
        }

        private bool isGetting = true;
        /// <summary>
        /// True while a device's settings are being fetched. It starts true and CloseConfig sets it
        /// back to true, so each new configuration view begins in the loading state until
        /// GetDeviceConfig clears it.
        /// </summary>
        public bool IsGetting
        {
            get { return isGetting; }
            set
            {
                isGetting = value;
                OnPropertyChanged(nameof(IsGetting));
            }
        }

        /// <summary>
        /// Prepares empty collections and the commands, then hooks this instance to the device
        /// tracker so discovery results flow into FoundDev and LostDev.
        /// </summary>
        public DiscoveryViewModel()
        {
            // Static switch in the Eldelin library, set before the tracker starts.
            Debug.DoesntNeedSerialNumber = true;
            _devList = new List<Dev>();
            DeviceList = new ObservableRangeCollection<Dev>();
            DeviceSettings = new ObservableCollection<Dev>();
            Vals = new ObservableCollection<ConfigItems>();
            configItem = new ConfigItems();

            // Fixed picker contents, independent of any device. See SysProdAddress and
            // SourceNumber for how indices map to device values.
            SysProdAddress = new List<String>()
            {
                "1A", "2A", "3A", "4A", "5A", "6A", "7A", "8A"
            };

            SourceNumber = new List<String>()
            {
                "Select a Source", "CD", "Radio", "SLS", "TV", "Tape", "Sat", "Disc", "Cable", "DVD", "PVR", "USB", "Game"
            };

            // DeviceManagerSelected_Command and the ManagerSelectedItem setter both end in
            // ConfigureDevice, so either selection route opens a device.
            StoreConfigCommand = new Command(StoreConfig);
            CloseConfigCommand = new Command(CloseConfig);
            RebootCommand = new Command<Dev>(Reboot);
            ShutdownCommand = new Command<Dev>(Shutdown);
            WebConfigCommand = new Command(ShowWebConfig);
            DeviceManagerSelected_Command = new Command<Dev>(ConfigureDevice);

            // No device is known yet, so the list starts busy. FoundDev clears it once a device
            // arrives and LostDev sets it again when the list empties.
            IsBusy = true;

            // The tracker is initialised before the handlers are attached. The handlers are never
            // detached here, so each instance stays subscribed to the singleton for its lifetime.
            Eldelin.DeviceTracker.Instance.Init();
            // FoundDev's returned Task is not awaited, so its delay and list update run on their
            // own after the tracker's callback returns.
            Eldelin.DeviceTracker.Instance.DeviceAdded += (DeviceTracker dt, Dev dev) => FoundDev(dev);
            Eldelin.DeviceTracker.Instance.DeviceRemoved += (DeviceTracker dt, Dev dev) => LostDev(dev);
            // Registers this app's device ID with the IO layer so requests sent under MyDeviceID
            // are known to it.
            Eldelin.IPNP.IO.AddDeviceID(MyDeviceID);
        }

        /// <summary>
        /// Starts the IPNP IO layer when a local network link exists. async void, so callers cannot
        /// await it and exceptions from the alert escape to the synchronisation context.
        /// </summary>
        public async void Init()
        {
            var networkAccess = Connectivity.NetworkAccess;
            var profiles = Connectivity.ConnectionProfiles;
            // Unknown is accepted along with WiFi and Ethernet, so a connection the platform
            // cannot classify still lets IO start.
            if (profiles.Contains(ConnectionProfile.WiFi) ||
                profiles.Contains(ConnectionProfile.Ethernet) ||
                profiles.Contains(ConnectionProfile.Unknown)
               )
            {
                try
                {
                    // A failure here is only written to the console, so the app carries on and
                    // simply finds no devices.
                    IO.Init();
                }
                catch(Exception e)
                {
                    Console.WriteLine(e);
                }
            }
            else if (SettingsViewModel.Instance.EnableTCPDiscovery)
            {
                // The alert is shown only when no usable profile exists and TCP discovery is
                // enabled in the settings; with it disabled the method ends silently.
                await Application.Current.MainPage.DisplayAlert("Wi-Fi Disabled", "Valbedor Control requires Wi-Fi to be turned on. Turn on Wi-Fi in the Control Center or Device Settings.", "OK");
            }
        }

        /// <summary>
        /// Handles a device reported by the tracker. It tags old devices, drops ones with no
        /// configuration type, announces the device, and adds it once to the sorted list before
        /// refreshing the bound list.
        /// </summary>
        public async Task FoundDev(Dev dev)
        {
            // Devices IsOldGoer accepts are forced to the GenericGoer type, which also gives them
            // a value so the next check lets them through.
            if(Dev.IsOldGoer(dev))
            {
                dev.ConfigurationType = ConfigurationType.GenericGoer;
            }
            
            // Devices without a ConfigurationType never reach FoundDevice or the list.
            if (!dev.ConfigurationType.HasValue) return;

            // Set before the duplicate check, so FoundDeviceEvent fires every time the tracker
            // reports the device, not only the first time.
            FoundDevice = dev;
            // Contains uses Dev's own equality, so a repeat report of an already listed device
            // ends here and the list is not refreshed.
            if (_devList.Contains(dev)) return;
            _devList.Add(dev);
            // List.Sort with no comparer uses Dev's default ordering and throws
            // InvalidOperationException if Dev has none.
            _devList.Sort();
            // Waits two seconds before updating the bound list. Devices found within that window
            // each schedule their own refresh, and every refresh copies the whole list as it
            // stands then.
            await Task.Delay(2000);
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                IsBusy = false;
                // ToList hands ReplaceRange a snapshot, so later edits to _devList from tracker
                // callbacks do not change the bound collection underneath the UI.
                DeviceList.ReplaceRange(_devList.ToList());
            });
        }

        /// <summary>
        /// Removes a device the tracker reports as gone and refreshes the bound list straight away,
        /// with no delay.
        /// </summary>
        public void LostDev(Dev dev)
        {
            // Remove also uses Dev equality; a device that was never added is ignored.
            _devList.Remove(dev);
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                DeviceList.ReplaceRange(_devList.ToList());
                // With no devices left the list goes back to the busy state FoundDev cleared.
                if (_devList.Count == 0)
                {
                    IsBusy = true;
                }
            });
        }

        /// <summary>
        /// Pushes the configuration page first and only then starts fetching, so the page is
        /// already showing while the device is queried. GetDeviceConfig is async void and is not
        /// awaited.
        /// </summary>
        public async void ConfigureDevice(Dev dev)
        {
            Page page1 = new DeviceConfiguration();
            await Application.Current.MainPage.Navigation.PushAsync(page1);
            GetDeviceConfig(dev);
        }

        /// <summary>
        /// Reads the current settings of one device into configItem and sets the flags for what the
        /// view should offer. Each ConfigurationType has its own branch: Solo, ID40 and the audio
        /// endpoints send a "config_list" command and receive key/value responses, while the Goer
        /// types send a query naming the keys they want. Requests are fire-and-forget with a
        /// callback; the flags are set right away and IsGetting is cleared after a fixed one-second
        /// wait, not when the reply arrives.
        /// </summary>
        private async void GetDeviceConfig(Dev dev)
        {
            // A null device skips everything and leaves _currentdev null through the assignment at
            // the end.
            if (dev != null)
            {
                // Set before any request so StoreConfig and the command handlers refer to this
                // device even if they run before the reply.
                _currentdev = dev;
                IsGetting = true;
                // Header fields are posted to the main thread because they are bound to the view.
                // dev.Serial and dev.IP must be non-null here or ToString throws inside the posted
                // action.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    DeviceModel = dev.Model;
                    DeviceSerial = dev.Serial.ToString();
                    DeviceIP = dev.IP.ToString();
                    ShowConfig = true;
                });

                // Each opened device is added to DeviceSettings.
                DeviceSettings.Add(dev);

                // Solo devices report both network and audio settings, so all four option areas
                // are enabled for them.
                if (dev.ConfigurationType == ConfigurationType.Solo)
                {
                    // The empty argument array asks for the whole configuration. The callback runs
                    // when the device answers; every reply handler in this method writes into
                    // configItem as read at that moment.
                    Eldelin.IPNP.Utils.SendCommandAck(MyDeviceID, dev.Serial, dev.ID, "config_list", new string[] { }, (r_src_serial, r_src_devid, r_items) =>
                    {
                        // Each response maps a setting name to its value as text; boolean settings
                        // use "1" for on, and any other text counts as off.
                        var response = r_items.GetCommandResponseItem();

                        // A new Vals collection is made per reply, so repeated replies do not pile
                        // up entries; configItem is added to it once at the end.
                        Vals = new ObservableCollection<ConfigItems>();

                        foreach (var d in response.Responses)
                        {
                            if (d.Key == "dhcp")
                            {
                                // The key is stored with the value so StoreConfig can send the
                                // same names back. A setting missing from the reply leaves both
                                // fields as they were.
                                configItem.DHCP_Key = d.Key;
                                configItem.DHCP_Value = (d.Value == "1");
                            }
                            else if (d.Key == "ip")
                            {
                                configItem.IP_Key = d.Key;
                                configItem.IP_Value = d.Value;
                            }
                            else if (d.Key == "netmask")
                            {
                                configItem.Netmask_Key = d.Key;
                                configItem.Netmask_Value = d.Value;
                            }
                            else if (d.Key == "dns")
                            {
                                configItem.DNS_Key = d.Key;
                                configItem.DNS_Value = d.Value;
                            }
                            else if (d.Key == "gateway")
                            {
                                configItem.Gateway_Key = d.Key;
                                configItem.Gateway_Value = d.Value;
                            }
                            else if (d.Key == "enable_fixedanalogvolume")
                            {
                                // Unlike the other keys, this one is queued to the main thread
                                // instead of being set inline in the loop, so it is applied after
                                // the loop's direct assignments.
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                                {
                                    configItem.FixedAnalogueVolume_Key = d.Key;
                                    configItem.FixedAnalogueVolume_Value = (d.Value == "1");
                                });
                            }
                            else if (d.Key == "enable_force1x")
                            {
                                configItem.Force1x_Key = d.Key;
                                configItem.Force1x_Value = (d.Value == "1");
                            }
                        }
                        Vals.Add(configItem);
                    });
                    // These flags and the IsGetting change below run straight after sending,
                    // without waiting for the reply above.
                    HasAudioOptions = true;
                    HasNetworkOptions = true;
                    HasWebConfig = true;
                    HasAction = true;
                    // One second is a fixed wait; if the device answers later, the view leaves the
                    // loading state with configItem still unfilled and fills in when the reply
                    // arrives.
                    await Task.Delay(1000);
                    IsGetting = false;
                }
                else if (dev.ConfigurationType == ConfigurationType.ID40)
                {
                    // ID40 reads the same five network keys as Solo but no audio keys, so only
                    // network, web configuration and actions are enabled.
                    Eldelin.IPNP.Utils.SendCommandAck(MyDeviceID, dev.Serial, dev.ID, "config_list", new string[] { }, (r_src_serial, r_src_devid, r_items) =>
                    {
                        var response = r_items.GetCommandResponseItem();

                        Vals = new ObservableCollection<ConfigItems>();

                        foreach (var d in response.Responses)
                        {
                            if (d.Key == "dhcp")
                            {
                                configItem.DHCP_Key = d.Key;
                                configItem.DHCP_Value = (d.Value == "1");
                            }
                            else if (d.Key == "ip")
                            {
                                configItem.IP_Key = d.Key;
                                configItem.IP_Value = d.Value;
                            }
                            else if (d.Key == "netmask")
                            {
                                configItem.Netmask_Key = d.Key;
                                configItem.Netmask_Value = d.Value;
                            }
                            else if (d.Key == "dns")
                            {
                                configItem.DNS_Key = d.Key;
                                configItem.DNS_Value = d.Value;
                            }
                            else if (d.Key == "gateway")
                            {
                                configItem.Gateway_Key = d.Key;
                                configItem.Gateway_Value = d.Value;
                            }
                        }
                        Vals.Add(configItem);
                    });
                    HasNetworkOptions = true;
                    HasWebConfig = true;
                    HasAction = true;
                    await Task.Delay(1000);
                    IsGetting = false;

                }
                else if (dev.ConfigurationType == ConfigurationType.SourceAudioEndpoint)
                {
                    // Audio endpoints only fill configItem and never touch Vals, and they only
                    // enable the audio options area.
                    Eldelin.IPNP.Utils.SendCommandAck(MyDeviceID, dev.Serial, dev.ID, "config_list", new string[] { }, (r_src_serial, r_src_devid, r_items) =>
                    {
                        var response = r_items.GetCommandResponseItem();

                        foreach (var d in response.Responses)
                        {
                            if (d.Key == "enable_fixedvolume")
                            {
                                configItem.FixedVolume_Key = d.Key;
                                configItem.FixedVolume_Value = (d.Value == "1");
                            }
                        }
                    });

                    HasAudioOptions = true;
                    await Task.Delay(1000);
                    IsGetting = false;
                }
                else if (dev.ConfigurationType == ConfigurationType.RMEAudioEndpoint)
                {
                    // Same request as the source endpoint, with enable_dts read as well.
                    Eldelin.IPNP.Utils.SendCommandAck(MyDeviceID, dev.Serial, dev.ID, "config_list", new string[] { }, (r_src_serial, r_src_devid, r_items) =>
                    {
                        var response = r_items.GetCommandResponseItem();

                        foreach (var d in response.Responses)
                        {
                            if (d.Key == "enable_fixedvolume")
                            {
                                configItem.FixedVolume_Key = d.Key;
                                configItem.FixedVolume_Value = (d.Value == "1");
                            }
                            else if (d.Key == "enable_dts")
                            {
                                configItem.EnableDTS_Key = d.Key;
                                configItem.EnableDTS_Value = (d.Value == "1");
                            }
                        }
                    });

                    HasAudioOptions = true;
                    await Task.Delay(1000);
                    IsGetting = false;
                }
                else if (dev.ConfigurationType == ConfigurationType.ValbedorAudioEndpoint)
                {
                    // Reads the audio, integration and address settings that StoreConfig sends
                    // back for this type.
                    Eldelin.IPNP.Utils.SendCommandAck(MyDeviceID, dev.Serial, dev.ID, "config_list", new string[] { }, (r_src_serial, r_src_devid, r_items) =>
                    {
                        var response = r_items.GetCommandResponseItem();
                        var responseDict = new Dictionary<string, string>();
                        foreach (var d in response.Responses)
                        {
                            responseDict[d.Key] = d.Value;
                        }

                        foreach (var d in response.Responses)
                        {
                            if (d.Key == "enable_dts")
                            {
                                configItem.EnableDTS_Key = d.Key;
                                configItem.EnableDTS_Value = (d.Value == "1");
                            }
                            else if (d.Key == "enable_force1x")
                            {
                                configItem.Force1x_Key = d.Key;
                                configItem.Force1x_Value = (d.Value == "1");
                            }
                            else if (d.Key == "enable_valbedorintegration")
                            {
                                configItem.ValbedorIntegration_Key = d.Key;
                                configItem.ValbedorIntegration_Value = (d.Value == "1");
                            }
                            else if (d.Key == "valbedor_systemaddr")
                            {
                                configItem.SystemAddress_Key = d.Key;
                                // Device addresses are numbered from 1 and the picker indices from
                                // 0. A reply of "3" becomes index 2, "3A" in SysProdAddress;
                                // StoreConfig adds the one back. A non-numeric value makes
                                // int.Parse throw inside the callback, and configItem keeps
                                // whatever was set before that key.
                                configItem.SystemAddress_Value = int.Parse(d.Value) - 1;
                            }
                            else if (d.Key == "valbedor_productaddr")
                            {
                                configItem.ProductAddress_Key = d.Key;
                                configItem.ProductAddress_Value = int.Parse(d.Value) - 1;
                            }
                            else if (d.Key == "valbedor_sourcenum")
                            {
                                configItem.SourceNum_Key = d.Key;
                                // No offset here, since SourceNumber keeps its placeholder at
                                // index 0: "1" is index 1, "CD".
                                configItem.SourceNum_Value = int.Parse(d.Value);
                            }
                            if (d.Key == "enable_fixedvolume")
                            {
                                configItem.FixedVolume_Key = d.Key;
                                configItem.FixedVolume_Value = (d.Value == "1");
                            }
                        }
                    });
                    HasAudioOptions = true;
                    await Task.Delay(1000);
                    IsGetting = false;
                }
                else if (dev.ConfigurationType == ConfigurationType.MC200AudioEndpoint)
                {
                    // Reads the same integration and address keys as the Valbedor endpoint plus
                    // enable_direct and enable_fixedanalogvolume, with the same minus-one mapping
                    // for the two addresses.
                    Eldelin.IPNP.Utils.SendCommandAck(MyDeviceID, dev.Serial, dev.ID, "config_list", new string[] { }, (r_src_serial, r_src_devid, r_items) =>
                    {
                        var response = r_items.GetCommandResponseItem();

                        foreach (var d in response.Responses)
                        {
                            if (d.Key == "enable_dts")
                            {
                                configItem.EnableDTS_Key = d.Key;
                                configItem.EnableDTS_Value = (d.Value == "1");
                            }
                            else if (d.Key == "enable_direct")
                            {
                                configItem.EnableDirect_Key = d.Key;
                                configItem.EnableDirect_Value = (d.Value == "1");
                            }
                            else if (d.Key == "enable_fixedanalogvolume")
                            {
                                configItem.FixedAnalogueVolume_Key = d.Key;
                                configItem.FixedAnalogueVolume_Value = (d.Value == "1");
                            }
                            else if (d.Key == "enable_force1x")
                            {
                                configItem.Force1x_Key = d.Key;
                                configItem.Force1x_Value = (d.Value == "1");
                            }
                            else if (d.Key == "enable_valbedorintegration")
                            {
                                configItem.ValbedorIntegration_Key = d.Key;
                                configItem.ValbedorIntegration_Value = (d.Value == "1");
                            }
                            else if (d.Key == "valbedor_systemaddr")
                            {
                                configItem.SystemAddress_Key = d.Key;
                                configItem.SystemAddress_Value = int.Parse(d.Value) - 1;
                            }
                            else if (d.Key == "valbedor_productaddr")
                            {
                                configItem.ProductAddress_Key = d.Key;
                                configItem.ProductAddress_Value = int.Parse(d.Value) - 1;
                            }
                            else if (d.Key == "valbedor_sourcenum")
                            {
                                configItem.SourceNum_Key = d.Key;
                                configItem.SourceNum_Value = int.Parse(d.Value);
                            }
                        }
                    });
                    HasAudioOptions = true;
                    await Task.Delay(1000);
                    IsGetting = false;
                }
                else if (dev.ConfigurationType == ConfigurationType.GenericGoer)
                {
                    // Goer types are read with a query naming exactly the keys wanted. Here it is
                    // the network settings plus runbroker and diskless, which the GenericGoer
                    // store path turns back into commands.
                    Eldelin.IPNP.Utils.SendQuery(MyDeviceID, dev.Serial, dev.ID, new String[] { "ip", "dns", "dhcp", "gateway", "netmask", "runbroker", "diskless" }, (src_serial, src_devid, items) =>
                    {
                        var response = items.GetQueryResponseItem();
                        // A reply that is not a query response is dropped: configItem keeps its
                        // previous values and nothing is added to Vals.
                        if (response == null) return;

                        foreach (var d in response.Responses)
                        {
                            if (d.Key == "dhcp")
                            {
                                configItem.DHCP_Key = d.Key;
                                configItem.DHCP_Value = (d.Value == "1");
                            }
                            else if (d.Key == "ip")
                            {
                                configItem.IP_Key = d.Key;
                                configItem.IP_Value = d.Value;
                            }
                            else if (d.Key == "netmask")
                            {
                                configItem.Netmask_Key = d.Key;
                                configItem.Netmask_Value = d.Value;
                            }
                            else if (d.Key == "dns")
                            {
                                configItem.DNS_Key = d.Key;
                                configItem.DNS_Value = d.Value;
                            }
                            else if (d.Key == "gateway")
                            {
                                configItem.Gateway_Key = d.Key;
                                configItem.Gateway_Value = d.Value;
                            }
                            else if (d.Key == "runbroker")
                            {
                                configItem.RunBroker_Key = d.Key;
                                configItem.RunBroker_Value = (d.Value == "1");
                            }
                            else if (d.Key == "diskless")
                            {
                                configItem.Diskless_Key = d.Key;
                                configItem.Diskless_Value = (d.Value == "1");
                            }
                        }
                        Vals.Add(configItem);
                    });
                    // HasProperties enables the broker and diskless switches; HasWebConfig stays
                    // false for Goer types.
                    HasProperties = true;
                    HasNetworkOptions = true;
                    HasAction = true;
                    await Task.Delay(1000);
                    IsGetting = false;
                }
                else if (dev.ConfigurationType == ConfigurationType.EnsembleGoer)
                {
                    // Same keys and handling as GenericGoer; the two types differ only in how the
                    // IsOldGoer check above can assign GenericGoer.
                    Eldelin.IPNP.Utils.SendQuery(MyDeviceID, dev.Serial, dev.ID, new string[] { "ip", "dns", "dhcp", "gateway", "netmask", "runbroker", "diskless" }, (src_serial, src_devid, items) =>
                    {
                        var response = items.GetQueryResponseItem();
                        if (response == null) return;

                        foreach (var d in response.Responses)
                        {
                            if (d.Key == "dhcp")
                            {
                                configItem.DHCP_Key = d.Key;
                                configItem.DHCP_Value = (d.Value == "1");
                            }
                            else if (d.Key == "ip")
                            {
                                configItem.IP_Key = d.Key;
                                configItem.IP_Value = d.Value;
                            }
                            else if (d.Key == "netmask")
                            {
                                configItem.Netmask_Key = d.Key;
                                configItem.Netmask_Value = d.Value;
                            }
                            else if (d.Key == "dns")
                            {
                                configItem.DNS_Key = d.Key;
                                configItem.DNS_Value = d.Value;
                            }
                            else if (d.Key == "gateway")
                            {
                                configItem.Gateway_Key = d.Key;
                                configItem.Gateway_Value = d.Value;
                            }
                            else if (d.Key == "runbroker")
                            {
                                configItem.RunBroker_Key = d.Key;
                                configItem.RunBroker_Value = (d.Value == "1");
                            }
                            else if (d.Key == "diskless")
                            {
                                configItem.Diskless_Key = d.Key;
                                configItem.Diskless_Value = (d.Value == "1");
                            }
                        }
                        Vals.Add(configItem);
                    });
                    HasProperties = true;
                    HasNetworkOptions = true;
                    HasAction = true;
                    await Task.Delay(1000);
                    IsGetting = false;
                }
                else if (dev.ConfigurationType == ConfigurationType.SourceGoer)
                {
                    // No diskless key for this type; runbroker is later stored as a registry entry
                    // instead of a run_broker command.
                    Eldelin.IPNP.Utils.SendQuery(MyDeviceID, dev.Serial, dev.ID, new string[] { "ip", "dns", "dhcp", "gateway", "netmask", "runbroker" }, (src_serial, src_devid, items) =>
                    {

                        var response = items.GetQueryResponseItem();
                        if (response == null) return;

                        foreach (var d in response.Responses)
                        {
                            if (d.Key == "dhcp")
                            {
                                configItem.DHCP_Key = d.Key;
                                configItem.DHCP_Value = (d.Value == "1");
                            }
                            else if (d.Key == "ip")
                            {
                                configItem.IP_Key = d.Key;
                                configItem.IP_Value = d.Value;
                            }
                            else if (d.Key == "netmask")
                            {
                                configItem.Netmask_Key = d.Key;
                                configItem.Netmask_Value = d.Value;
                            }
                            else if (d.Key == "dns")
                            {
                                configItem.DNS_Key = d.Key;
                                configItem.DNS_Value = d.Value;
                            }
                            else if (d.Key == "gateway")
                            {
                                configItem.Gateway_Key = d.Key;
                                configItem.Gateway_Value = d.Value;
                            }
                            else if (d.Key == "runbroker")
                            {
                                configItem.RunBroker_Key = d.Key;
                                configItem.RunBroker_Value = (d.Value == "1");
                            }
                            
                        }
                        Vals.Add(configItem);
                    });
                    HasProperties = true;
                    HasNetworkOptions = true;
                    HasAction = true;
                    await Task.Delay(1000);
                    IsGetting = false;
                }
                else if (dev.ConfigurationType == ConfigurationType.StoreGoer)
                {
                    // Network settings only, so HasProperties stays false and StoreConfig sends
                    // just the IP command.
                    Eldelin.IPNP.Utils.SendQuery(MyDeviceID, dev.Serial, dev.ID, new String[] { "ip", "dns", "dhcp", "gateway", "netmask" }, (src_serial, src_devid, items) =>
                    {

                        var response = items.GetQueryResponseItem();
                        if (response == null) return;

                        foreach (var d in response.Responses)
                        {
                            if (d.Key == "dhcp")
                            {
                                configItem.DHCP_Key = d.Key;
                                configItem.DHCP_Value = (d.Value == "1");
                            }
                            else if (d.Key == "ip")
                            {
                                configItem.IP_Key = d.Key;
                                configItem.IP_Value = d.Value;
                            }
                            else if (d.Key == "netmask")
                            {
                                configItem.Netmask_Key = d.Key;
                                configItem.Netmask_Value = d.Value;
                            }
                            else if (d.Key == "dns")
                            {
                                configItem.DNS_Key = d.Key;
                                configItem.DNS_Value = d.Value;
                            }
                            else if (d.Key == "gateway")
                            {
                                configItem.Gateway_Key = d.Key;
                                configItem.Gateway_Value = d.Value;
                            }

                        }
                        Vals.Add(configItem);
                    });
                    HasNetworkOptions = true;
                    HasAction = true;
                    await Task.Delay(1000);
                    IsGetting = false;
                }
                else if (dev.ConfigurationType == ConfigurationType.ControlTenGoer)
                {
                    // Queries only network keys, yet StoreConfig's branch for this type also
                    // writes runbroker from configItem, whose value was not read from this device.
                    Eldelin.IPNP.Utils.SendQuery(MyDeviceID, dev.Serial, dev.ID, new String[] { "ip", "dns", "dhcp", "gateway", "netmask" }, (src_serial, src_devid, items) =>
                    {

                        var response = items.GetQueryResponseItem();
                        if (response == null) return;

                        foreach (var d in response.Responses)
                        {
                            if (d.Key == "dhcp")
                            {
                                configItem.DHCP_Key = d.Key;
                                configItem.DHCP_Value = (d.Value == "1");
                            }
                            else if (d.Key == "ip")
                            {
                                configItem.IP_Key = d.Key;
                                configItem.IP_Value = d.Value;
                            }
                            else if (d.Key == "netmask")
                            {
                                configItem.Netmask_Key = d.Key;
                                configItem.Netmask_Value = d.Value;
                            }
                            else if (d.Key == "dns")
                            {
                                configItem.DNS_Key = d.Key;
                                configItem.DNS_Value = d.Value;
                            }
                            else if (d.Key == "gateway")
                            {
                                configItem.Gateway_Key = d.Key;
                                configItem.Gateway_Value = d.Value;
                            }
                        }
                        Vals.Add(configItem);
                    });
                    HasNetworkOptions = true;
                    HasAction = true;
                    await Task.Delay(1000);
                    IsGetting = false;
                }
                else if (dev.ConfigurationType == ConfigurationType.ControlFifteenGoer)
                {
                    // Adds runnas to the keys of SourceGoer; both it and runbroker are stored as
                    // registry entries.
                    Eldelin.IPNP.Utils.SendQuery(MyDeviceID, dev.Serial, dev.ID, new String[] { "ip", "dns", "dhcp", "gateway", "netmask", "runbroker", "runnas"}, (src_serial, src_devid, items) =>
                    {
                        var response = items.GetQueryResponseItem();
                        if (response == null) return;

                        foreach (var d in response.Responses)
                        {
                            if (d.Key == "dhcp")
                            {
                                configItem.DHCP_Key = d.Key;
                                configItem.DHCP_Value = (d.Value == "1");
                            }
                            else if (d.Key == "ip")
                            {
                                configItem.IP_Key = d.Key;
                                configItem.IP_Value = d.Value;
                            }
                            else if (d.Key == "netmask")
                            {
                                configItem.Netmask_Key = d.Key;
                                configItem.Netmask_Value = d.Value;
                            }
                            else if (d.Key == "dns")
                            {
                                configItem.DNS_Key = d.Key;
                                configItem.DNS_Value = d.Value;
                            }
                            else if (d.Key == "gateway")
                            {
                                configItem.Gateway_Key = d.Key;
                                configItem.Gateway_Value = d.Value;
                            }
                            else if (d.Key == "runbroker")
                            {
                                configItem.RunBroker_Key = d.Key;
                                configItem.RunBroker_Value = (d.Value == "1");
                            }
                            else if (d.Key == "runnas")
                            {
                                configItem.RunNas_Key = d.Key;
                                configItem.RunNas_Value = (d.Value == "1");
                            }
                        }
                        Vals.Add(configItem);
                    });
                    HasProperties = true;
                    HasNetworkOptions = true;
                    HasAction = true;
                    await Task.Delay(1000);
                    IsGetting = false;
                }
                else if (dev.ConfigurationType == ConfigurationType.ThirdPartyNASGoer)
                {
                    // No network keys for this type, so only HasProperties and HasAction are
                    // enabled and StoreConfig sends no IP command.
                    Eldelin.IPNP.Utils.SendQuery(MyDeviceID, dev.Serial, dev.ID, new String[] { "runbroker", "diskless" }, (src_serial, src_devid, items) =>
                    {
                        var response = items.GetQueryResponseItem();
                        if (response == null) return;

                        foreach (var d in response.Responses)
                        {
                            if (d.Key == "runbroker")
                            {
                                configItem.RunBroker_Key = d.Key;
                                configItem.RunBroker_Value = (d.Value == "1");
                            }
                            else if (d.Key == "diskless")
                            {
                                configItem.Diskless_Key = d.Key;
                                configItem.Diskless_Value = (d.Value == "1");
                            }
                        }
                        Vals.Add(configItem);
                    });
                    HasProperties = true;
                    HasAction = true;
                    await Task.Delay(1000);
                    IsGetting = false;
                }
                else if (dev.ConfigurationType == ConfigurationType.TouchPC ||
                    dev.ConfigurationType == ConfigurationType.ControlPCGoer ||
                    dev.ConfigurationType == ConfigurationType.ControlMacGoer ||
                    dev.ConfigurationType == ConfigurationType.Empty)
                {
                    // These types have nothing this view can change: no request is sent and the
                    // view just shows that state.
                    IsGetting = false;
                    NothingToConfigure = true;
                }
                else
                {
                    // Any type not handled above also sends nothing; _currentdev is set before
                    // returning since the return skips the assignment after the chain.
                    IsGetting = false;
                    _currentdev = dev;
                    return;
                }
            }
            // Set again after all requests have been sent. StoreConfig, Reboot and Shutdown all
            // read it.
            _currentdev = dev;
        }

        /// <summary>
        /// Writes configItem back to _currentdev by ConfigurationType. For Solo, ID40 and audio
        /// endpoints the values go as flat key/value pairs, first to "config_validate" and, only if
        /// every key comes back "OK", to "config_set". For Goer types the values become command
        /// items sent as one Transaction with no validation. Types with no branch do nothing and
        /// show no alert.
        /// </summary>
        private void StoreConfig()
        {
            if (_currentdev.ConfigurationType == ConfigurationType.ID40)
            {
                // parms alternates name and value, for example ["dhcp", "0", "ip", IP_Value, ...];
                // the same array goes to both validation and set.
                List<string> parms = new List<string>();

                // Booleans are always sent, as "1" or "0", so the device gets an explicit value
                // even for settings left off.
                if (configItem.DHCP_Value)
                {
                    parms.Add(configItem.DHCP_Key);
                    parms.Add("1");
                }
                else
                {
                    parms.Add(configItem.DHCP_Key);
                    parms.Add("0");
                }
                // Text settings are sent only when they have a value, so a null field leaves the
                // device's own setting unchanged.
                if (configItem.IP_Value != null)
                {
                    parms.Add(configItem.IP_Key);
                    parms.Add(configItem.IP_Value);
                }
                if (configItem.Netmask_Value != null)
                {
                    parms.Add(configItem.Netmask_Key);
                    parms.Add(configItem.Netmask_Value);
                }
                if (configItem.DNS_Value != null)
                {
                    parms.Add(configItem.DNS_Key);
                    parms.Add(configItem.DNS_Value);
                }
                if (configItem.Gateway_Value != null)
                {
                    parms.Add(configItem.Gateway_Key);
                    parms.Add(configItem.Gateway_Value);
                }

                // The set is done only inside this callback, so nothing is written until the
                // device has answered the validation.
                Eldelin.IPNP.Utils.SendCommandAck(MyDeviceID, _currentdev.Serial, _currentdev.ID, "config_validate", parms.ToArray(), (rr_src_serial, rr_src_device, r_items) =>
                {
                    var response = r_items.GetCommandResponseItem();
                    // Cleared first so errors from an earlier attempt do not block this one.
                    _errors.Clear();
                    foreach (var kvp in response.Responses)
                    {
                        // Any value other than exactly "OK" counts as a rejection, recorded under
                        // the setting's name.
                        if (kvp.Value != "OK")
                        {
                            _errors[kvp.Key] = kvp.Value;
                        }
                    }

                    if (_errors.Count == 0)
                    {
                        // The ack of config_set is ignored, and StoreComplete runs right after
                        // sending, so "Settings Saved" reflects passed validation, not a confirmed
                        // write.
                        Eldelin.IPNP.Utils.SendCommandAck(MyDeviceID, _currentdev.Serial, _currentdev.ID, "config_set", parms.ToArray(), (a, b, c) =>
                        {
                        }
                        );
                        StoreComplete();
                    }
                    else
                    {
                        // On any rejection nothing is sent to config_set and the page stays open
                        // so the user can edit and try again.
                        StoreFailed();
                    }
                }
                );
            }
            else if (_currentdev.ConfigurationType == ConfigurationType.Solo)
            {
                // Same flow as ID40, with the fixed analogue volume and force1x switches appended
                // after the network keys.
                List<string> parms = new List<string>();

                if (configItem.DHCP_Value)
                {
                    parms.Add(configItem.DHCP_Key);
                    parms.Add("1");
                }
                else
                {
                    parms.Add(configItem.DHCP_Key);
                    parms.Add("0");
                }
                if (configItem.IP_Value != null)
                {
                    parms.Add(configItem.IP_Key);
                    parms.Add(configItem.IP_Value);
                }
                if (configItem.Netmask_Value != null)
                {
                    parms.Add(configItem.Netmask_Key);
                    parms.Add(configItem.Netmask_Value);
                }
                if (configItem.DNS_Value != null)
                {
                    parms.Add(configItem.DNS_Key);
                    parms.Add(configItem.DNS_Value);
                }
                if (configItem.Gateway_Value != null)
                {
                    parms.Add(configItem.Gateway_Key);
                    parms.Add(configItem.Gateway_Value);
                }
                // Both switches are always sent, even if config_list never reported them.
                if (configItem.FixedAnalogueVolume_Value)
                {
                    parms.Add(configItem.FixedAnalogueVolume_Key);
                    parms.Add("1");
                }
                else
                {
                    parms.Add(configItem.FixedAnalogueVolume_Key);
                    parms.Add("0");
                }
                if (configItem.Force1x_Value)
                {
                    parms.Add(configItem.Force1x_Key);
                    parms.Add("1");
                }
                else
                {
                    parms.Add(configItem.Force1x_Key);
                    parms.Add("0");
                }

                Eldelin.IPNP.Utils.SendCommandAck(MyDeviceID, _currentdev.Serial, _currentdev.ID, "config_validate", parms.ToArray(), (rr_src_serial, rr_src_device, r_items) =>
                {
                    var response = r_items.GetCommandResponseItem();
                    _errors.Clear();
                    foreach (var kvp in response.Responses)
                    {
                        if (kvp.Value != "OK")
                        {
                            _errors[kvp.Key] = kvp.Value;
                        }
                    }

                    if (_errors.Count == 0)
                    {
                        Eldelin.IPNP.Utils.SendCommandAck(MyDeviceID, _currentdev.Serial, _currentdev.ID, "config_set", parms.ToArray(), (a, b, c) =>
                        {
                        }
                        );
                        Console.WriteLine("Store OK");
                        StoreComplete();
                    }
                    else
                    {
                        StoreFailed();
                    }
                }
                );
            }
            else if (_currentdev.ConfigurationType == ConfigurationType.SourceAudioEndpoint)
            {
                // The source endpoint exposes a single switch, so parms holds exactly one pair.
                List<string> parms = new List<string>();

                if (configItem.FixedVolume_Value)
                {
                    parms.Add(configItem.FixedVolume_Key);
                    parms.Add("1");
                }
                else
                {
                    parms.Add(configItem.FixedVolume_Key);
                    parms.Add("0");
                }

                // Validation and set flow identical to the branches above.
                Eldelin.IPNP.Utils.SendCommandAck(MyDeviceID, _currentdev.Serial, _currentdev.ID, "config_validate", parms.ToArray(), (rr_src_serial, rr_src_device, r_items) =>
                {
                    var response = r_items.GetCommandResponseItem();
                    _errors.Clear();
                    foreach (var kvp in response.Responses)
                    {
                        if (kvp.Value != "OK")
                        {
                            _errors[kvp.Key] = kvp.Value;
                        }
                    }

                    if (_errors.Count == 0)
                    {
                        Eldelin.IPNP.Utils.SendCommandAck(MyDeviceID, _currentdev.Serial, _currentdev.ID, "config_set", parms.ToArray(), (a, b, c) =>
                        {
                        }
                        );
                        StoreComplete();
                    }
                    else
                    {
                        StoreFailed();
                    }
                }
                );

            }
            else if (_currentdev.ConfigurationType == ConfigurationType.RMEAudioEndpoint)
            {
                // Two pairs: fixedvolume and dts, the keys this type reads.
                List<string> parms = new List<string>();

                if (configItem.FixedVolume_Value)
                {
                    parms.Add(configItem.FixedVolume_Key);
                    parms.Add("1");
                }
                else
                {
                    parms.Add(configItem.FixedVolume_Key);
                    parms.Add("0");
                }
                if (configItem.EnableDTS_Value)
                {
                    parms.Add(configItem.EnableDTS_Key);
                    parms.Add("1");
                }
                else
                {
                    parms.Add(configItem.EnableDTS_Key);
                    parms.Add("0");
                }

                Eldelin.IPNP.Utils.SendCommandAck(MyDeviceID, _currentdev.Serial, _currentdev.ID, "config_validate", parms.ToArray(), (rr_src_serial, rr_src_device, r_items) =>
                {
                    var response = r_items.GetCommandResponseItem();
                    _errors.Clear();
                    foreach (var kvp in response.Responses)
                    {
                        if (kvp.Value != "OK")
                        {
                            _errors[kvp.Key] = kvp.Value;
                        }
                    }

                    if (_errors.Count == 0)
                    {
                        Eldelin.IPNP.Utils.SendCommandAck(MyDeviceID, _currentdev.Serial, _currentdev.ID, "config_set", parms.ToArray(), (a, b, c) =>
                        {
                        }
                        );
                        StoreComplete();
                    }
                    else
                    {
                        StoreFailed();
                    }
                }
                );
            }
            else if (_currentdev.ConfigurationType == ConfigurationType.ValbedorAudioEndpoint)
            {
                // Four switches followed by the three numeric settings, all always sent.
                List<string> parms = new List<string>();

                if (configItem.FixedVolume_Value)
                {
                    parms.Add(configItem.FixedVolume_Key);
                    parms.Add("1");
                }
                else
                {
                    parms.Add(configItem.FixedVolume_Key);
                    parms.Add("0");
                }
                if (configItem.EnableDTS_Value)
                {
                    parms.Add(configItem.EnableDTS_Key);
                    parms.Add("1");
                }
                else
                {
                    parms.Add(configItem.EnableDTS_Key);
                    parms.Add("0");
                }
                if (configItem.Force1x_Value)
                {
                    parms.Add(configItem.Force1x_Key);
                    parms.Add("1");
                }
                else
                {
                    parms.Add(configItem.Force1x_Key);
                    parms.Add("0");
                }
                if (configItem.ValbedorIntegration_Value)
                {
                    parms.Add(configItem.ValbedorIntegration_Key);
                    parms.Add("1");
                }
                else
                {
                    parms.Add(configItem.ValbedorIntegration_Key);
                    parms.Add("0");
                }
                parms.Add(configItem.SystemAddress_Key);
                // Reverses the minus-one mapping from GetDeviceConfig: picker index 2 ("3A") is
                // sent as "3".
                parms.Add((configItem.SystemAddress_Value + 1).ToString());
                parms.Add(configItem.ProductAddress_Key);
                parms.Add((configItem.ProductAddress_Value + 1).ToString());
                // The source number is already the device's value, so it goes as is.
                parms.Add(configItem.SourceNum_Key);
                parms.Add(configItem.SourceNum_Value.ToString());

                // On rejection the failure alert shows first and details go to the console.
                Eldelin.IPNP.Utils.SendCommandAck(MyDeviceID, _currentdev.Serial, _currentdev.ID, "config_validate", parms.ToArray(), (rr_src_serial, rr_src_device, r_items) =>
                {
                    var response = r_items.GetCommandResponseItem();
                    _errors.Clear();
                    foreach (var kvp in response.Responses)
                    {
                        if (kvp.Value != "OK")
                        {
                            _errors[kvp.Key] = kvp.Value;
                        }
                    }

                    if (_errors.Count == 0)
                    {
                        Eldelin.IPNP.Utils.SendCommandAck(MyDeviceID, _currentdev.Serial, _currentdev.ID, "config_set", parms.ToArray(), (a, b, c) =>
                        {
                        }
                        );
                        StoreComplete();
                    }
                    else
                    {
                        StoreFailed();
                        Console.WriteLine("Store Failed" + _errors.Values.ToString());
                    }
                }
                );
            }
            else if (_currentdev.ConfigurationType == ConfigurationType.MC200AudioEndpoint)
            {
                // The MC200 list has no fixedvolume pair but adds fixed analogue volume and direct
                // after the numeric settings.
                List<string> parms = new List<string>();

                if (configItem.EnableDTS_Value)
                {
                    parms.Add(configItem.EnableDTS_Key);
                    parms.Add("1");
                }
                else
                {
                    parms.Add(configItem.EnableDTS_Key);
                    parms.Add("0");
                }
                if (configItem.Force1x_Value)
                {
                    parms.Add(configItem.Force1x_Key);
                    parms.Add("1");
                }
                else
                {
                    parms.Add(configItem.Force1x_Key);
                    parms.Add("0");
                }
                if (configItem.ValbedorIntegration_Value)
                {
                    parms.Add(configItem.ValbedorIntegration_Key);
                    parms.Add("1");
                }
                else
                {
                    parms.Add(configItem.ValbedorIntegration_Key);
                    parms.Add("0");
                }
                parms.Add(configItem.SystemAddress_Key);
                parms.Add((configItem.SystemAddress_Value + 1).ToString());
                parms.Add(configItem.ProductAddress_Key);
                parms.Add((configItem.ProductAddress_Value + 1).ToString());
                parms.Add(configItem.SourceNum_Key);
                parms.Add(configItem.SourceNum_Value.ToString());
                // Appended after the address pairs; parms ends with fixedanalogvolume and direct
                // for this type.
                if (configItem.FixedAnalogueVolume_Value)
                {
                    parms.Add(configItem.FixedAnalogueVolume_Key);
                    parms.Add("1");
                }
                else
                {
                    parms.Add(configItem.FixedAnalogueVolume_Key);
                    parms.Add("0");
                }
                if (configItem.EnableDirect_Value)
                {
                    parms.Add(configItem.EnableDirect_Key);
                    parms.Add("1");
                }
                else
                {
                    parms.Add(configItem.EnableDirect_Key);
                    parms.Add("0");
                }

                // Same two-step validation and set as the other command-based types.
                Eldelin.IPNP.Utils.SendCommandAck(MyDeviceID, _currentdev.Serial, _currentdev.ID, "config_validate", parms.ToArray(), (rr_src_serial, rr_src_device, r_items) =>
                {
                    var response = r_items.GetCommandResponseItem();
                    _errors.Clear();
                    foreach (var kvp in response.Responses)
                    {
                        if (kvp.Value != "OK")
                        {
                            _errors[kvp.Key] = kvp.Value;
                        }
                    }

                    if (_errors.Count == 0)
                    {
                        Eldelin.IPNP.Utils.SendCommandAck(MyDeviceID, _currentdev.Serial, _currentdev.ID, "config_set", parms.ToArray(), (a, b, c) =>
                        {
                        }
                        );
                        StoreComplete();
                    }
                    else
                    {
                        StoreFailed();
                        Console.WriteLine("Store Failed" + _errors.Values.ToString());
                    }
                }
                );
            }
            else if (_currentdev.ConfigurationType == ConfigurationType.GenericGoer)
            {
                // Goer types build a list of command items and send them in one Transaction; there
                // is no validation step, so StoreComplete follows the send unconditionally.
                Items items = new Items();
                bool didreboot = false;
                // Adds exactly one item, either set_dhcp or set_static_ip.
                do_ip_config(items);

                // The broker choice is sent as one of two commands, so the device is told
                // explicitly either way.
                if (configItem.RunBroker_Value)
                    items.Add(new CommandItem("run_broker"));
                else
                    items.Add(new CommandItem("dont_run_broker"));

                // Both outcomes add the diskless command and one reboot, because didreboot is
                // still false here. The list therefore holds four items: IP, broker, diskless and
                // reboot.
                if (configItem.Diskless_Value)
                {
                    items.Add(new CommandItem("run_diskless"));
                    if (!didreboot)
                    {
                        items.Add(new CommandItem("reboot"));
                        didreboot = true;
                    }
                }
                else
                {
                    items.Add(new CommandItem("dont_run_diskless"));
                    if (!didreboot)
                    {
                        items.Add(new CommandItem("reboot"));
                        didreboot = true;
                    }
                }

                // With four items this test always passes for this type.
                if (items.Count != 0)
                {
                    // The Transaction's reply is ignored; nothing here waits for the device before
                    // showing success.
                    Transaction trans = new Transaction(MyDeviceID, _currentdev.Serial, _currentdev.ID, items, (a, b, c) => { });
                    trans.Send();
                }

                StoreComplete();
            }
            else if (_currentdev.ConfigurationType == ConfigurationType.EnsembleGoer)
            {
                // Same commands as GenericGoer, in the same order, ending with one reboot.
                Items items = new Items();
                bool didreboot = false;
                do_ip_config(items);

                if (configItem.RunBroker_Value)
                    items.Add(new CommandItem("run_broker"));
                else
                    items.Add(new CommandItem("dont_run_broker"));

                if (configItem.Diskless_Value)
                {
                    items.Add(new CommandItem("run_diskless"));
                    if (!didreboot)
                    {
                        items.Add(new CommandItem("reboot"));
                        didreboot = true;
                    }
                }
                else
                {
                    items.Add(new CommandItem("dont_run_diskless"));
                    if (!didreboot)
                    {
                        items.Add(new CommandItem("reboot"));
                        didreboot = true;
                    }
                }

                if (items.Count != 0)
                {
                    Transaction trans = new Transaction(MyDeviceID, _currentdev.Serial, _currentdev.ID, items, (a, b, c) => { });
                    trans.Send();
                }

                StoreComplete();
            }
            else if (_currentdev.ConfigurationType == ConfigurationType.SourceGoer)
            {
                // For this type runbroker lives in a registry entry: set to "1" when on, deleted
                // when off, each followed by a reboot. Three items in total.
                Items items = new Items();
                do_ip_config(items);
                if (configItem.RunBroker_Value)
                {
                    // The section parameter is an empty string; name and value pick the entry.
                    CommandItem command = new CommandItem("set_registry");
                    command.SetParam("section", "");
                    command.SetParam("name", "runbroker");
                    command.SetParam("value", "1");
                    items.Add(command);
                    items.Add(new CommandItem("reboot"));
                }
                else
                {
                    // Turning the broker off deletes the entry instead of writing "0".
                    CommandItem command = new CommandItem("del_registry");
                    command.SetParam("section", "");
                    command.SetParam("name", "runbroker");
                    items.Add(command);
                    items.Add(new CommandItem("reboot"));
                }
                // Always true here, since do_ip_config and the registry branch each add items.
                if (items.Count != 0)
                {
                    Transaction trans = new Transaction(MyDeviceID, _currentdev.Serial, _currentdev.ID, items, (a, b, c) => { });
                    trans.Send();
                }

                StoreComplete();
            }
            else if (_currentdev.ConfigurationType == ConfigurationType.StoreGoer)
            {
                // Only the IP command is sent: one item and no reboot.
                Items items = new Items();
                do_ip_config(items);
                if (items.Count != 0)
                {
                    Transaction trans = new Transaction(MyDeviceID, _currentdev.Serial, _currentdev.ID, items, (a, b, c) => { });
                    trans.Send();
                }

                StoreComplete();
            }
            else if (_currentdev.ConfigurationType == ConfigurationType.ControlTenGoer)
            {
                // Same registry handling as SourceGoer, using the RunBroker_Value configItem
                // holds.
                Items items = new Items();
                do_ip_config(items);

                if(configItem.RunBroker_Value)
                {
                    CommandItem command = new CommandItem("set_registry");
                    command.SetParam("section", "");
                    command.SetParam("name", "runbroker");
                    command.SetParam("value", "1");
                    items.Add(command);
                    items.Add(new CommandItem("reboot"));
                }
                else
                {
                    CommandItem command = new CommandItem("del_registry");
                    command.SetParam("section", "");
                    command.SetParam("name", "runbroker");
                    items.Add(command);
                    items.Add(new CommandItem("reboot"));
                }
                
                if(items.Count !=0)
                {
                    Transaction trans = new Transaction(MyDeviceID, _currentdev.Serial, _currentdev.ID, items, (a, b, c) => { });
                    trans.Send();
                }

                StoreComplete();
            }
            else if (_currentdev.ConfigurationType == ConfigurationType.ControlFifteenGoer)
            {
                // Broker and NAS settings are both registry entries; each branch adds its own set
                // or delete before the send.
                Items items = new Items();
                bool didreboot = false;
                do_ip_config(items);

                if (configItem.RunBroker_Value)
                {
                    CommandItem command = new CommandItem("set_registry");
                    command.SetParam("section", "");
                    command.SetParam("name", "runbroker");
                    command.SetParam("value", "1");
                    items.Add(command);
                    items.Add(new CommandItem("reboot"));
                }
                else
                {
                    CommandItem command = new CommandItem("del_registry");
                    command.SetParam("section", "");
                    command.SetParam("name", "runbroker");
                    items.Add(command);
                    items.Add(new CommandItem("reboot"));
                }
                
                // didreboot is still false here, since the broker branch above adds its reboot
                // without setting it, so this adds another reboot after the runnas entry.
                if (configItem.RunNas_Value)
                {
                    CommandItem command = new CommandItem("set_registry");
                    command.SetParam("section", "");
                    command.SetParam("name", "runnas");
                    command.SetParam("value", "1");
                    items.Add(command);
                    if (!didreboot)
                    {
                        items.Add(new CommandItem("reboot"));
                        didreboot = true;
                    }
                }
                else
                {
                    CommandItem command = new CommandItem("del_registry");
                    command.SetParam("section", "");
                    command.SetParam("name", "runnas");
                    items.Add(command);
                    if (!didreboot)
                    {
                        items.Add(new CommandItem("reboot"));
                        didreboot = true;
                    }
                }
                
                if (items.Count != 0)
                {
                    Transaction trans = new Transaction(MyDeviceID, _currentdev.Serial, _currentdev.ID, items, (a, b, c) => { });
                    trans.Send();
                }

                StoreComplete();
            }
            else if (_currentdev.ConfigurationType == ConfigurationType.ThirdPartyNASGoer)
            {
                // No IP command for this type: the broker command, the diskless command and one
                // reboot, three items in all.
                Items items = new Items();
                bool didreboot = false;

                if (configItem.RunBroker_Value)
                    items.Add(new CommandItem("run_broker"));
                else
                    items.Add(new CommandItem("dont_run_broker"));

                if (configItem.Diskless_Value)
                {
                    items.Add(new CommandItem("run_diskless"));
                    if (!didreboot)
                    {
                        items.Add(new CommandItem("reboot"));
                        didreboot = true;
                    }
                }
                else
                {
                    items.Add(new CommandItem("dont_run_diskless"));
                    if (!didreboot)
                    {
                        items.Add(new CommandItem("reboot"));
                        didreboot = true;
                    }
                }

                // Always true, since the branches above add three items.
                if (items.Count != 0)
                {
                    Transaction trans = new Transaction(MyDeviceID, _currentdev.Serial, _currentdev.ID, items, (a, b, c) => { });
                    trans.Send();
                }

                StoreComplete();
            }
        }

        /// <summary>
        /// Appends the one command that sets the device's addressing. DHCP on gives set_dhcp with
        /// no parameters. Off gives set_static_ip carrying only the fields that are non-null, so a
        /// missing value is left out rather than sent empty.
        /// </summary>
        private void do_ip_config(Items items)
        {
            if (configItem.DHCP_Value)
            {
                items.Add(new CommandItem("set_dhcp"));
            }
            else
            {
                CommandItem command = new CommandItem("set_static_ip");
                if (configItem.IP_Value != null)
                    command.SetParam("ip", configItem.IP_Value.ToString());
                if (configItem.DNS_Value != null)
                    command.SetParam("dns", configItem.DNS_Value.ToString());
                if (configItem.Netmask_Value != null)
                    command.SetParam("netmask", configItem.Netmask_Value.ToString());
                if (configItem.Gateway_Value != null)
                    command.SetParam("gateway", configItem.Gateway_Value.ToString());
                // The static command is added even when every field is null, in which case it has
                // no parameters.
                items.Add(command);
            }
        }

        /// <summary>
        /// Ends a successful store. The alert, page pop and reset are posted together to the main
        /// thread because StoreConfig may call this from a reply callback.
        /// </summary>
        private void StoreComplete()
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
            // The page is popped only after the user dismisses the alert.
            await Application.Current.MainPage.DisplayAlert("Settings Saved", null, "OK");
            await Application.Current.MainPage.Navigation.PopAsync();
            // Reset comes last, so the popped page is not left showing cleared values while it
            // animates away.
            CloseConfig();
            });
        }

        /// <summary>
        /// Shows the failure alert on the main thread. The page and configItem are left as they
        /// are, so the user's edits survive for another try.
        /// </summary>
        private void StoreFailed()
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.DisplayAlert("Error Saving Configuration", "Please check your settings and try again", "OK");
            });
        }

        /// <summary>
        /// Replaces the configuration page with a web view of the device. CloseConfig is not
        /// called, so _currentdev and configItem stay set.
        /// </summary>
        private async void ShowWebConfig(object obj)
        {
            // DeviceIP and DeviceModel are read before the pop, from the values GetDeviceConfig
            // filled in.
            Page page1 = new ControlWebView(DeviceIP);
            page1.Title = DeviceModel + " Configuration";
            // Popping first means the web view takes the configuration page's place, and going
            // back from it returns to the device list.
            await Application.Current.MainPage.Navigation.PopAsync();
            await Application.Current.MainPage.Navigation.PushAsync(page1);
        }

        /// <summary>
        /// Puts every piece of per-device state back to its starting values. IsGetting returns to
        /// true so the next opened device shows the loading state until GetDeviceConfig clears it.
        /// </summary>
        public async void CloseConfig()
        {
            IsGetting = true;
            ShowConfig = false;
            HasProperties = false;
            HasAudioOptions = false;
            HasNetworkOptions = false;
            NothingToConfigure = false;
            HasWebConfig = false;
            HasAction = false;
            _currentdev = null;
            // A fresh ConfigItems stops the last device's values from appearing for the next one.
            // Reply callbacks read configItem when they run, so a reply arriving after this writes
            // into the new object.
            configItem = new ConfigItems();
            Vals.Clear();
        }

        /// <summary>
        /// Sends reboot to _currentdev, not to the command's parameter, without waiting for any
        /// acknowledgement, then leaves the page and resets state.
        /// </summary>
        private async void Reboot(Dev dev)
        {
            // NoAck means nothing confirms the device received it; the page closes regardless.
            Eldelin.IPNP.Utils.SendCommandNoAck(MyDeviceID, _currentdev.Serial, _currentdev.ID, "reboot", new string[] { });
            await Application.Current.MainPage.Navigation.PopAsync();
            CloseConfig();
        }

        /// <summary>
        /// Same as Reboot with the "shutdown" command: it targets _currentdev and sends no ack.
        /// </summary>
        private async void Shutdown(Dev dev)
        {
            // The empty array sends the command with no parameters.
            Eldelin.IPNP.Utils.SendCommandNoAck(MyDeviceID, _currentdev.Serial, _currentdev.ID, "shutdown", new string[] { });
            await Application.Current.MainPage.Navigation.PopAsync();
            CloseConfig();
        }
    }
}
