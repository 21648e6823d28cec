/*
 * A single shared view model runs the main screen's remote controls over two transports: a TCP
 * connection manager and a BLE connection manager. The constructor builds both managers and binds
 * every command. It subscribes to the static discovery, feedback and legend events, starts a BLE
 * scan if that setting is on, and begins a manual TCP connect. ShowScanning, ShowNoZones and
 * HideScanning drive the searching and "no devices" flags; a 10-second timer decides when to
 * report that nothing was found. The navigation handlers disconnect competing BLE devices before
 * pushing a control or wizard page. The command handlers send text actions to the chosen device,
 * and the volume slider runs as a Start, Send, End sequence guarded by per-transport flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

using ControlTCP.Models;

using Valbedor.Models;
using Valbedor.Utils;
using Valbedor.ViewModels;
using Valbedor.ViewModels.ControlBLE;
using Valbedor.Views;
using Valbedor.Views.BLE;

using Plugin.BLE.Abstractions.Contracts;

using Eldelin;

using Xamarin.Forms;

using Device = Xamarin.Forms.Device;
using Debug = System.Diagnostics.Debug;

namespace Valbedor.ViewModels
{
    /// <summary>
    /// Screen-level state shared by the zone list, control and wizard pages, which get this object
    /// or one of its child view models as their binding context.
    /// </summary>
    public class ControlManagerViewModel : GlobalViewModel
    {
        /// <summary>
        /// Created eagerly on first use of the type, so the constructor's scanning, event
        /// subscriptions and manual connect all run at that moment.
        /// </summary>
        private static ControlManagerViewModel instance = new ControlManagerViewModel();
        public static ControlManagerViewModel Instance => instance;

        /// <summary>
        /// Replaced each time TCP_AdvancedControl opens a device; the previous one is unloaded
        /// first so it stops receiving updates.
        /// </summary>
        public ControlViewModel TCP_ControlViewModel;
        /// <summary>
        /// Null until a BLE control page is opened; ResumeConnections checks for null before
        /// marking it busy.
        /// </summary>
        public ControlBLE.ControlViewModel? BLE_ControlViewModel;
        /// <summary>
        /// Set by BLE_ShowWizard or BLE_DiscoveredConnect when a device still needs its wizard; a
        /// new instance is made every time.
        /// </summary>
        public ControlBLE.WizardViewModel? BLE_WizardViewModel;
        /// <summary>
        /// ResumeConnections reads this and checks it for null; this class never assigns it.
        /// </summary>
        public ControlBLE.ConfigurationViewModel? BLE_ConfigurationViewModel;
        public ControlBLE.WiFiAccessPointViewModel? BLE_WiFiAccessPointViewModel;
        public ControlBLE.WPSEnabledViewModel? BLE_WPSEnabledViewModel;
        public ControlBLE.BluetoothViewModel? BLE_BluetoothViewModel;

        /// <summary>
        /// Only the most recent timer is kept: ShowScanning stops any older one before making a new
        /// one, and DisconnectAll stops it outright.
        /// </summary>
        public AppTimer? NoDevicesFound_Timer;

        /// <summary>
        /// True only between SVN_Start and a successful SVN_End; while it is false, slider move
        /// events are ignored.
        /// </summary>
        private bool TCP_VolumeSliderActive;
        /// <summary>
        /// Address of the control whose slider started the drag. Send and End events from any other
        /// TCP control are dropped.
        /// </summary>
        private string TCP_SliderAddress;
        /// <summary>
        /// Unlike the TCP flag, this one records no device, so it is shared by all BLE controls.
        /// </summary>
        private bool BLE_VolumeSliderActive;

        /// <summary>
        /// Cancelled by DisconnectAll and replaced by ResumeConnections. Cancelling it stops the
        /// pending delays inside ResumeConnections, so the delayed resumes and its final
        /// ShowScanning do not run.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        private BLE_ConnectionManager _BLE;
        /// <summary>
        /// Raises a change notification so bindings that go through BLE (such as its control and
        /// discovered lists) pick up a new manager.
        /// </summary>
        public BLE_ConnectionManager BLE
        {
            get { return _BLE; }
            set
            {
                _BLE = value;
                OnPropertyChanged(nameof(BLE));
            }
        }

        private TCP_ConnectionManager _TCP;
        public TCP_ConnectionManager TCP
        {
            get { return _TCP; }
            set
            {
                _TCP = value;
                OnPropertyChanged(nameof(TCP));
            }
        }

        #region CommandMethods
        /// <summary>
        /// TCP commands take the ControlItem of the row they were tapped on. SB, MU, VM and VP send
        /// fixed actions; SRC0 to SRC11 each select one fixed source.
        /// </summary>
        public ICommand MSR_SB_Command { get; set; }
        public ICommand MSR_MU_Command { get; set; }
        public ICommand MSR_VM_Command { get; set; }
        public ICommand MSR_VP_Command { get; set; }
        public ICommand MSR_SRC0_Command { get; set; }
        public ICommand MSR_SRC1_Command { get; set; }
        public ICommand MSR_SRC2_Command { get; set; }
        public ICommand MSR_SRC3_Command { get; set; }
        public ICommand MSR_SRC4_Command { get; set; }
        public ICommand MSR_SRC5_Command { get; set; }
        public ICommand MSR_SRC6_Command { get; set; }
        public ICommand MSR_SRC7_Command { get; set; }
        public ICommand MSR_SRC8_Command { get; set; }
        public ICommand MSR_SRC9_Command { get; set; }
        public ICommand MSR_SRC10_Command { get; set; }
        public ICommand MSR_SRC11_Command { get; set; }

        public ICommand Advanced_Ctrl_Command { get; set; }

        public ICommand SourceListCommand { get; set; }

        public ICommand ShowTopMenuCommand { get; set; }
        public ICommand ManageZonesCommand { get; set; }
        public ICommand SaveToZoneListCommand { get; set; }
        public ICommand DeleteFromZoneListCommand { get; set; }

        public ICommand OpenApp_Command { get; set; }
        public ICommand EditURL_Command { get; set; }
        public ICommand SpotifyLearnMoreCommand { get; set; }

        public ICommand SVN_Progress_Command { get; set; }
        public ICommand SVN_End_Command { get; set; }
        public ICommand SVN_Start_Command { get; set; }

        /// <summary>
        /// BLE counterparts of the TCP commands; they take the ControlBLE.Base row and go through
        /// the single-send guard further down.
        /// </summary>
        public ICommand BLE_MSR_SB_Command { get; set; }
        public ICommand BLE_MSR_MU_Command { get; set; }
        public ICommand BLE_MSR_VM_Command { get; set; }
        public ICommand BLE_MSR_VP_Command { get; set; }
        public ICommand BLE_MSR_SRC0_Command { get; set; }
        public ICommand BLE_MSR_SRC1_Command { get; set; }
        public ICommand BLE_MSR_SRC2_Command { get; set; }
        public ICommand BLE_MSR_SRC3_Command { get; set; }
        public ICommand BLE_MSR_SRC4_Command { get; set; }
        public ICommand BLE_MSR_SRC5_Command { get; set; }
        public ICommand BLE_MSR_SRC6_Command { get; set; }
        public ICommand BLE_MSR_SRC7_Command { get; set; }
        public ICommand BLE_MSR_SRC8_Command { get; set; }
        public ICommand BLE_MSR_SRC9_Command { get; set; }
        public ICommand BLE_MSR_SRC10_Command { get; set; }
        public ICommand BLE_MSR_SRC11_Command { get; set; }

        public ICommand BLE_SVN_Progress_Command { get; set; }
        public ICommand BLE_SVN_End_Command { get; set; }
        public ICommand BLE_SVN_Start_Command { get; set; }

        public ICommand BLE_SourceListCommand { get; set; }

        public ICommand BLE_Scan_Command { get; set; } //Refresh Connections Button

        public ICommand BLE_Advanced_Ctrl_Command { get; set; }
        public ICommand BLE_Discovered_Ctrl_Command { get; set; }
        public ICommand BLE_ShowWizard_Command { get; set; }

        /// <summary>
        /// ShowScanning sets this to true when BLE discovery is enabled; only BLE_SetScanning sets
        /// it back.
        /// </summary>
        private bool _BLE_IsScanning;
        public bool BLE_IsScanning
        {
            get { return _BLE_IsScanning; }
            set
            {
                _BLE_IsScanning = value;
                OnPropertyChanged("BLE_IsScanning");
            }
        }

        /// <summary>
        /// True while the screen waits for any device. ShowNoZones and HideScanning clear it;
        /// DisconnectAll sets it again.
        /// </summary>
        private bool _isBusy_Searching;
        public bool IsBusy_Searching
        {
            get { return _isBusy_Searching; }
            set
            {
                _isBusy_Searching = value;
                OnPropertyChanged("IsBusy_Searching");
            }
        }

        private bool _isBusy_Connecting;
        /// <summary>
        /// Unlike the neighbouring flags, this one is stored through SetProperty rather than by
        /// direct assignment and OnPropertyChanged.
        /// </summary>
        public bool IsBusy_Connecting
        {
            get { return _isBusy_Connecting; }
            set
            {
                SetProperty(ref _isBusy_Connecting, value);
            }
        }

        /// <summary>
        /// Set to true only by ShowNoZones, after the 10-second timer fires and all three device
        /// lists are still empty.
        /// </summary>
        private bool _NoDevicesFound;
        public bool NoDevicesFound
        {
            get { return _NoDevicesFound; }
            set
            {
                _NoDevicesFound = value;
                OnPropertyChanged("NoDevicesFound");
            }
        }
        #endregion

        #region ConstructorMethods
        public ControlManagerViewModel()
        {
            // Both managers must exist before the commands are bound and before BLE.Scan,
            // ShowScanning and ManualConnect run at the end of the constructor.
            BLE = new();
            TCP = new();

            MSR_SB_Command = new Command<Models.ControlItem>(MSR_SB);
            MSR_MU_Command = new Command<Models.ControlItem>(MSR_MU);
            MSR_VM_Command = new Command<Models.ControlItem>(MSR_VM);
            MSR_VP_Command = new Command<Models.ControlItem>(MSR_VP);
            MSR_SRC0_Command = new Command<Models.ControlItem>(MSR_SRC0);
            MSR_SRC1_Command = new Command<Models.ControlItem>(MSR_SRC1);
            MSR_SRC2_Command = new Command<Models.ControlItem>(MSR_SRC2);
            MSR_SRC3_Command = new Command<Models.ControlItem>(MSR_SRC3);
            MSR_SRC4_Command = new Command<Models.ControlItem>(MSR_SRC4);
            MSR_SRC5_Command = new Command<Models.ControlItem>(MSR_SRC5);
            MSR_SRC6_Command = new Command<Models.ControlItem>(MSR_SRC6);
            MSR_SRC7_Command = new Command<Models.ControlItem>(MSR_SRC7);
            MSR_SRC8_Command = new Command<Models.ControlItem>(MSR_SRC8);
            MSR_SRC9_Command = new Command<Models.ControlItem>(MSR_SRC9);
            MSR_SRC10_Command = new Command<Models.ControlItem>(MSR_SRC10);
            MSR_SRC11_Command = new Command<Models.ControlItem>(MSR_SRC11);

            SVN_Progress_Command = new Command<Models.ControlItem>(SVN_Send);
            SVN_End_Command = new Command<Models.ControlItem>(SVN_End);
            SVN_Start_Command = new Command<Models.ControlItem>(SVN_Start);

            Advanced_Ctrl_Command = new Command<Models.ControlItem>(TCP_AdvancedControl);

            BLE_MSR_SB_Command = new Command<global::ControlBLE.Base>(BLE_MSR_SB);
            BLE_MSR_MU_Command = new Command<global::ControlBLE.Base>(BLE_MSR_MU);
            BLE_MSR_VM_Command = new Command<global::ControlBLE.Base>(BLE_MSR_VM);
            BLE_MSR_VP_Command = new Command<global::ControlBLE.Base>(BLE_MSR_VP);
            BLE_MSR_SRC0_Command = new Command<global::ControlBLE.Base>(BLE_MSR_SRC0);
            BLE_MSR_SRC1_Command = new Command<global::ControlBLE.Base>(BLE_MSR_SRC1);
            BLE_MSR_SRC2_Command = new Command<global::ControlBLE.Base>(BLE_MSR_SRC2);
            BLE_MSR_SRC3_Command = new Command<global::ControlBLE.Base>(BLE_MSR_SRC3);
            BLE_MSR_SRC4_Command = new Command<global::ControlBLE.Base>(BLE_MSR_SRC4);
            BLE_MSR_SRC5_Command = new Command<global::ControlBLE.Base>(BLE_MSR_SRC5);
            BLE_MSR_SRC6_Command = new Command<global::ControlBLE.Base>(BLE_MSR_SRC6);
            BLE_MSR_SRC7_Command = new Command<global::ControlBLE.Base>(BLE_MSR_SRC7);
            BLE_MSR_SRC8_Command = new Command<global::ControlBLE.Base>(BLE_MSR_SRC8);
            BLE_MSR_SRC9_Command = new Command<global::ControlBLE.Base>(BLE_MSR_SRC9);
            BLE_MSR_SRC10_Command = new Command<global::ControlBLE.Base>(BLE_MSR_SRC10);
            BLE_MSR_SRC11_Command = new Command<global::ControlBLE.Base>(BLE_MSR_SRC11);

            BLE_SVN_Progress_Command = new Command<global::ControlBLE.Base>(BLE_SVN_Send);
            BLE_SVN_End_Command = new Command<global::ControlBLE.Base>(BLE_SVN_End);
            BLE_SVN_Start_Command = new Command<global::ControlBLE.Base>(BLE_SVN_Start);

            BLE_SourceListCommand = new Command<global::ControlBLE.Base>(BLE_ToggleSourceList);

            BLE_Scan_Command = new Command(RefreshConnections);

            BLE_Advanced_Ctrl_Command = new Command<global::ControlBLE.Base>(BLE_AdvancedControl);
            BLE_Discovered_Ctrl_Command = new Command<IDevice>(BLE_DiscoveredConnect);
            BLE_ShowWizard_Command = new Command<global::ControlBLE.Base>(BLE_ShowWizard);

            SourceListCommand = new Command<Models.ControlItem>(TCP_ToggleSourceList);

            ShowTopMenuCommand = new Command(ShowTopMenu);
            ManageZonesCommand = new Command(ManageZones);
            SaveToZoneListCommand = new Command<ZoneItem>(SaveToZoneList);
            DeleteFromZoneListCommand = new Command<ZoneItem>(DeleteFromZoneList);

            OpenApp_Command = new Command<string>(OpenApp);
            EditURL_Command = new Command(ShowEditURL);
            // The About page's "Learn More": Spotify's page on playing to speakers from its app.
            SpotifyLearnMoreCommand = new Command(async () => await Xamarin.Essentials.Launcher.OpenAsync(new Uri("https://www.spotify.com/connect/")));

            // Created before ShowScanning, which passes this token to its timer task.
            _cancellationTokenSource = new();

            // These are static events; this instance subscribes once and never unsubscribes in
            // this class.
            DiscoveryViewModel.FoundDeviceEvent += TCP_DiscoveryViewModel_FoundDeviceEvent;

            FeedbackStatus.ReceivedEvent += TCP_FeedbackStatus_PropertyChanged;
            MSRLegendsStatus.ReceivedEvent += TCP_MSRLegends_PropertyChanged;

            // BLE scanning starts only when the BLE discovery setting is on; otherwise only TCP
            // discovery and manual connects can find devices.
            if (SettingsViewModel.Instance.EnableBLEDiscovery)
            {
                BLE.Scan();
            }

            // ShowScanning runs after the scan starts so the searching state appears at once.
            // ManualConnect is async void, so the constructor returns before the connection
            // attempt finishes.
            ShowScanning();
            ManualConnect();

        }
        #endregion

        #region ConnectionMethods
        /// <summary>
        /// Does nothing if any BLE device is connected or discovered, or any TCP device is
        /// connected. Otherwise it shows the searching state and (re)starts a 10-second countdown.
        /// Example: with all lists empty at t=0 the spinner shows; at t=10 ShowNoZones checks
        /// again, and if a device arrived at t=4 the "no devices" flag is not raised.
        /// </summary>
        public void ShowScanning()
        {
            if (DeviceConnections.BLE_connectedList.Count != 0) { return; }
            if (DeviceConnections.BLE_discoveredList.Count != 0) { return; }
            if (DeviceConnections.TCP_connectedList.Count != 0) { return; }

            // The flags are bound to the UI, so they are changed on the main thread even when this
            // is called from a background task.
            Device.BeginInvokeOnMainThread(() =>
            {
                IsBusy_Searching = true;
                IsBusy_Connecting = false;
                if (SettingsViewModel.Instance.EnableBLEDiscovery) { BLE_IsScanning = true; }
                NoDevicesFound = false;
            });

            try
            {
                // The timer is replaced on a pool thread. Once DisconnectAll has cancelled the
                // token, and until ResumeConnections makes a new source, this task starts already
                // cancelled and no timer is created.
                Task.Run(() =>
                {
                    if (NoDevicesFound_Timer != null) { NoDevicesFound_Timer.Stop(); }
                    NoDevicesFound_Timer = new(new TimeSpan(0, 0, seconds: 10), ShowNoZones);
                    NoDevicesFound_Timer.Start();
                }, _cancellationTokenSource.Token);

            }
            catch (Exception e)
            {
                //DONT ACTUALLY DO ANYTHING SINCE THERE IS NO DEVICES AND THE TIMER IS CANCELLED
                //AFTER A COMPLETION.
            }

        }

        /// <summary>
        /// Checks the three lists again because a device may have been found while the timer ran;
        /// only a fully empty state shows the "no devices" message.
        /// </summary>
        private void ShowNoZones()
        {
            if (DeviceConnections.BLE_connectedList.Count != 0) { return; }
            if (DeviceConnections.BLE_discoveredList.Count != 0) { return; }
            if (DeviceConnections.TCP_connectedList.Count != 0) { return; }

            Device.BeginInvokeOnMainThread(() =>
            {
                IsBusy_Searching = false;
                IsBusy_Connecting = false;
                NoDevicesFound = true;
            });
        }

        /// <summary>
        /// Clears all three search flags at once. Unlike ShowNoZones, it leaves NoDevicesFound
        /// false.
        /// </summary>
        public void HideScanning()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                IsBusy_Searching = false;
                IsBusy_Connecting = false;
                NoDevicesFound = false;
            });
        }

        /// <summary>
        /// Bound to the refresh button: it resumes TCP, rescans BLE when that is enabled, and
        /// restarts the searching state and timer.
        /// </summary>
        private void RefreshConnections()
        {
            TCP.ResumeConnections();
            if (SettingsViewModel.Instance.EnableBLEDiscovery) { BLE.Scan(); }
            ShowScanning();
        }

        /// <summary>
        /// Lets the BLE manager update the scanning flag from any thread by posting the change to
        /// the main thread.
        /// </summary>
        public void BLE_SetScanning(Boolean value)
        {
            Device.BeginInvokeOnMainThread(() => BLE_IsScanning = value);
        }

        public void BLE_ResetConnections()
        {
            BLE.ResetConnections();
        }

        /// <summary>
        /// async void wrapper so the constructor can start the TCP manual connect without awaiting
        /// it.
        /// </summary>
        private async void ManualConnect()
        {
            await TCP.ManualConnect();
        }
        #endregion

        #region DiscoveryViewModel
        /// <summary>
        /// Raised for each device that TCP discovery finds. It connects only when TCP discovery is
        /// enabled; otherwise the device is ignored.
        /// </summary>
        private void TCP_DiscoveryViewModel_FoundDeviceEvent(object sender, Dev dev)
        {

            if (SettingsViewModel.Instance.EnableTCPDiscovery)
            {
                TCP.ConnectDevice(dev);
            }
        }

        #endregion

        #region BackgroundMethods
        /// <summary>
        /// Clears the remembered last TCP and BLE controls, resets the BLE controls, and waits one
        /// second before resuming BLE connections. TCP is not resumed here. With BLE discovery off,
        /// only the scanning state is refreshed.
        /// </summary>
        public async void OnAppear_ResumeLastConnection()
        {
            if (SettingsViewModel.Instance.EnableBLEDiscovery)
            {
                DeviceConnections.TCP_LastControlIP = null;
                DeviceConnections.BLE_LastControl = null;
                BLE.ResetControls();

                await Task.Delay(1000);
                BLE.ResumeConnections();
            }

            ShowScanning();
        }

        /// <summary>
        /// A fresh token source replaces one that DisconnectAll may have cancelled. Two background
        /// tasks then run without being awaited: BLE disconnects and resumes after 250 ms, and TCP
        /// resumes after 1000 ms. After 8000 ms the scanning state is checked again.
        /// </summary>
        public async void ResumeConnections()
        {
            Debug.WriteLine("Resuming Connections");

            _cancellationTokenSource = new();

            // On Android the connecting indicator is shown after a 200 ms pause; other platforms
            // never set it here.
            if (Device.RuntimePlatform == "Android") { await Task.Delay(200); }

            Device.BeginInvokeOnMainThread(() =>
            {
                if (Device.RuntimePlatform == "Android") { IsBusy_Connecting = true; }
            });

            //BLE
            try
            {
                Task.Run(async () =>
                {
                    // Each control is disconnected and awaited in turn before the list is cleared,
                    // so no entry is dropped while its disconnect is still running.
                    foreach (global::ControlBLE.Base control in DeviceConnections.BLE_connectedList)
                    {
                        Debug.WriteLine("disconnecting " + control.ConfigurationModel.DeviceName);
                        await control.Disconnect();
                    }

                    // Open BLE control and configuration pages are marked busy while their devices
                    // reconnect.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (BLE_ControlViewModel != null) { BLE_ControlViewModel.IsBusy = true; }
                        if (BLE_ConfigurationViewModel != null) { BLE_ConfigurationViewModel.IsBusy = true; }
                    });

                    DeviceConnections.BLE_connectedList.Clear();
                    // If the token is cancelled during this wait, the delay throws inside the task
                    // and BLE.ResumeConnections is skipped.
                    await Task.Delay(250, _cancellationTokenSource.Token);

                    if (SettingsViewModel.Instance.EnableBLEDiscovery)
                    {
                        BLE.ResumeConnections();
                    }

                }, _cancellationTokenSource.Token);
            }
            catch (Exception e)
            {
                Debug.WriteLine(e);
            }

            //TCP
            try
            {
                Task.Run(async () =>
                {

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (TCP_ControlViewModel != null) { TCP_ControlViewModel.IsBusy = true; }
                    });

                    // The TCP resume waits longer than the BLE one (1000 ms against 250 ms), and
                    // cancellation during the wait skips TCP.ResumeConnections.
                    await Task.Delay(1000, _cancellationTokenSource.Token);
                    TCP.ResumeConnections();
                }, _cancellationTokenSource.Token);
            }
            catch (Exception e)
            {
                Debug.WriteLine(e);
            }

            //Scanning
            try
            {
                // The 8-second wait gives both resumes time to fill the device lists before
                // ShowScanning decides whether to search. A cancellation throws here and is
                // logged, so ShowScanning does not run.
                await Task.Delay(8000, _cancellationTokenSource.Token);
                ShowScanning();
            }
            catch (Exception e)
            {
                Debug.WriteLine(e);
            }
        }

        /// <summary>
        /// Cancels pending resume delays, stops TCP connecting before disconnecting, and stops the
        /// BLE scan before disconnecting BLE. It then shows the searching flag and stops the timer
        /// so "no devices" is not raised afterwards. The token source is only replaced by
        /// ResumeConnections.
        /// </summary>
        public void DisconnectAll()
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
            }
            TCP.CancelConncetion();
            TCP.Disconnect();
            BLE.StopScan();
            BLE.Disconnect();

            Device.BeginInvokeOnMainThread(() =>
            {
                IsBusy_Searching = true;
            });
            if (NoDevicesFound_Timer != null) { NoDevicesFound_Timer.Stop(); }
        }
        #endregion

        #region ZonesHandling
        private void ManageZones()
        {
            // The zone list page binds to this view model, so its save and delete buttons reach
            // SaveToZoneList and DeleteFromZoneList.
            Page zonesList = new ZonesList();
            zonesList.BindingContext = this;

            // The refresh is not awaited; the page is pushed while the manual zone list is still
            // loading.
            TCP.RefreshManualZoneList();

            Device.BeginInvokeOnMainThread(async () =>
            {
                TopMenu_IsVisible = false;
                await Application.Current.MainPage.Navigation.PushAsync(zonesList);
            });
        }

        /// <summary>
        /// The zone is saved before the top menu is hidden and a manual TCP connect starts. The
        /// connect is not awaited, so the save is stored before the connect reads it.
        /// </summary>
        private async void SaveToZoneList(ZoneItem zoneItem)
        {
            await App.Database.SaveItemAsync(zoneItem);

            TopMenu_IsVisible = false;

            TCP.ManualConnect();
        }

        /// <summary>
        /// The delete is awaited before the list reload, so the removed zone is gone from the
        /// reload.
        /// </summary>
        private async void DeleteFromZoneList(ZoneItem zoneItem)
        {
            await App.Database.DeleteItemAsync(zoneItem);
            await TCP.RefreshManualZoneList();
        }
        #endregion

        #region ControlHandling
        /// <summary>
        /// Shows the Connecting modal, then stops BLE scanning and disconnects every BLE device,
        /// recording each id in BLE_SavedControlList. It clears the BLE lists, builds a new TCP
        /// control view model and page, pushes it, and pops the modal. On Android the 500 ms pauses
        /// give the modal time to appear before the work and before it is removed.
        /// </summary>
        private async void TCP_AdvancedControl(Models.ControlItem control)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.Navigation.PushModalAsync(new Connecting());
            });

            if (Device.RuntimePlatform == "Android")
            {
                await Task.Delay(500);
            }

            BLE.StopScan();
            // Clearing the last BLE control keeps BLE from treating a BLE device as the active
            // control once TCP control takes over.
            DeviceConnections.BLE_LastControl = null;

            // A copy of the list is walked because the loop removes items from
            // DeviceConnections.BLE_connectedList.
            foreach (global::ControlBLE.Base device in DeviceConnections.BLE_connectedList.ToList())
            {
                if (!DeviceConnections.BLE_SavedControlList.Contains(device.currentDevice.Id))
                {
                    DeviceConnections.BLE_SavedControlList.Add(device.currentDevice.Id);
                }
                // Disconnect is not awaited; the device is removed from the list at once.
                device.Disconnect();
                DeviceConnections.BLE_connectedList.Remove(device);
            }

            DeviceConnections.BLE_discoveredList.Clear();

            // The manager's bound lists are cleared on the main thread, while the shared
            // DeviceConnections lists are cleared directly.
            Device.BeginInvokeOnMainThread(() =>
            {
                BLE.ControlList.Clear();
                BLE.DiscoveredList.Clear();
            });

            //Generate the new view; the previous one stops hearing the dial and the zones
            TCP_ControlViewModel?.UnloadAsync();
            TCP_ControlViewModel = new();
            // InitClient runs before the page is built, so the page starts with a client bound to
            // the chosen ControlItem.
            TCP_ControlViewModel.InitClient(control);
            Page advancedControl = new ControlTabPage(TCP_ControlViewModel);

            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.Navigation.PushAsync(advancedControl);
            });

            if (Device.RuntimePlatform == "Android")
            {
                await Task.Delay(500);
            }

            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.Navigation.PopModalAsync();
            });
        }

        /// <summary>
        /// Keeps the chosen BLE control connected and disconnects every other BLE device, saving
        /// their ids, then opens the BLE control page for it. The last TCP address is cleared so
        /// TCP is not treated as the active connection. Unlike the TCP path, this awaits the
        /// Connecting modal before doing the work.
        /// </summary>
        private async void BLE_AdvancedControl(global::ControlBLE.Base control)
        {
            BLE.StopScan();

            await Application.Current.MainPage.Navigation.PushModalAsync(new Connecting());

            DeviceConnections.TCP_LastControlIP = null;


            foreach (global::ControlBLE.Base device in DeviceConnections.BLE_connectedList.ToList())
            {
                if (device != control)
                {
                    if (!DeviceConnections.BLE_SavedControlList.Contains(device.currentDevice.Id))
                    {
                        DeviceConnections.BLE_SavedControlList.Add(device.currentDevice.Id);
                    }
                    device.Disconnect();
                    DeviceConnections.BLE_connectedList.Remove(device);
                }
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                // After removals the bound list holds only what is still connected; for a chosen
                // control that was connected, that is just this one.
                BLE.ControlList.ReplaceRange(DeviceConnections.BLE_connectedList.ToList());
            });

            BLE_ControlViewModel = new();
            BLE_ControlViewModel.InitClient(control);

            // Push and pop are posted in order to the main thread, so the Connecting modal is
            // removed only after the push has started.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.Navigation.PushAsync(
                             new Views.BLE.Control
                             {
                                 BindingContext = BLE_ControlViewModel
                             });
            });

            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.Navigation.PopModalAsync();
            });
        }

        /// <summary>
        /// Same flow as BLE_AdvancedControl but opens the wizard. BLE_SavedControlList is first
        /// replaced with an empty list, so afterwards it holds only the devices disconnected here.
        /// </summary>
        private async void BLE_ShowWizard(global::ControlBLE.Base control)
        {
            BLE.StopScan();
            await Application.Current.MainPage.Navigation.PushModalAsync(new Connecting());

            DeviceConnections.BLE_SavedControlList = new();
            foreach (global::ControlBLE.Base device in DeviceConnections.BLE_connectedList.ToList())
            {
                if (device != control)
                {
                    if (!DeviceConnections.BLE_SavedControlList.Contains(device.currentDevice.Id))
                    {
                        DeviceConnections.BLE_SavedControlList.Add(device.currentDevice.Id);
                    }
                    device.Disconnect();
                    DeviceConnections.BLE_connectedList.Remove(device);
                }
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                BLE.ControlList.ReplaceRange(DeviceConnections.BLE_connectedList.ToList());
            });

            BLE_WizardViewModel = new();
            // The wizard view model is made new and initialised with the control before its page
            // binds to it.
            BLE_WizardViewModel.Init(control);

            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.Navigation.PushAsync(
                             new Views.BLE.WizardMain
                             {
                                 BindingContext = BLE_WizardViewModel
                             });
            });

            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.Navigation.PopModalAsync();
            });
        }

        /// <summary>
        /// Clears every discovered entry, both shared and bound, then connects the tapped device. A
        /// null result means the connect failed; only the Connecting modal is popped and no page
        /// opens. On success, the control's Wizard flag chooses between the wizard page and the
        /// control page.
        /// </summary>
        private async void BLE_DiscoveredConnect(IDevice device)
        {
            BLE.StopScan();

            await Application.Current.MainPage.Navigation.PushModalAsync(new Connecting());

            // Clearing the last TCP address keeps TCP from treating a TCP device as the active
            // control once a BLE device is chosen.
            DeviceConnections.TCP_LastControlIP = null;

            DeviceConnections.BLE_discoveredList.Clear();

            Device.BeginInvokeOnMainThread(() =>
            {
                BLE.DiscoveredList.Clear();
            });

            // ConnectDiscovered is awaited while the Connecting modal is shown, so the user cannot
            // tap another device during the attempt.
            global::ControlBLE.Base? control = await BLE.ConnectDiscovered(device);

            if (control != null)
            {
                // A device whose configuration still requests the wizard is sent there instead of
                // to normal control.
                if (control.ConfigurationModel.Wizard)
                {
                    BLE_WizardViewModel = new();
                    BLE_WizardViewModel.Init(control);

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Application.Current.MainPage.Navigation.PushAsync(
                                    new Views.BLE.WizardMain
                                    {
                                        BindingContext = BLE_WizardViewModel
                                    });
                    });

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Application.Current.MainPage.Navigation.PopModalAsync();
                    });
                }
                else
                {
                    BLE_ControlViewModel = new();
                    BLE_ControlViewModel.InitClient(control);

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Application.Current.MainPage.Navigation.PushAsync(
                                new Views.BLE.Control
                                {
                                    BindingContext = BLE_ControlViewModel
                                });
                    });

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Application.Current.MainPage.Navigation.PopModalAsync();
                    });
                }


            }
            else
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Application.Current.MainPage.Navigation.PopModalAsync();
                });
            }

        }

        /// <summary>
        /// Each feedback reply carries the control's address. Every TCP control with a matching
        /// IPAddress gets the model on the main thread; after 300 ms the main page is laid out
        /// again so the new values fit.
        /// </summary>
        private void TCP_FeedbackStatus_PropertyChanged(object sender, FeedbackModel e)
        {
            try
            {
                //Feedback reply by now contains the IP:port of origin in the model
                //This will now match the IP:port of the remote control and get
                //the view that matches that feedback reply
                foreach (var dev in TCP.ControlList)
                {
                    if (dev.IPAddress == e.ControlIP)
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            dev.Client.FeedbackStatus.FeedbackModel = e;
                            await Task.Delay(300);
                            Application.Current.MainPage.ForceLayout();
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Legend replies are matched by address the same way as feedback replies, but they are
        /// applied without a delay or a relayout.
        /// </summary>
        private void TCP_MSRLegends_PropertyChanged(object sender, MSRLegendsModel e)
        {
            //MSRLegends reply by now contains the IP:port of origin in the model
            //This will now match the IP:port of the remote control and get
            //the view that matches that Legends reply
            foreach (var dev in TCP.ControlList)
            {
                if (dev.IPAddress == e.ControlIP)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        dev.Client.MSRLegendsStatus.MSRLegendsModel = e;
                    });
                }
            }
        }

        /// <summary>
        /// Flips the picker's visibility on the main thread; pressed twice, it returns to its first
        /// state.
        /// </summary>
        private void TCP_ToggleSourceList(Models.ControlItem control)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                //Picker Method
                control.ShowSourceList = !control.ShowSourceList;
            });
        }

        /// <summary>
        /// Unlike the toggle, this always leaves the list hidden, which is used after a source is
        /// picked.
        /// </summary>
        private void TCP_HideSourceList(Models.ControlItem control)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                control.ShowSourceList = false;
            });
        }

        /// <summary>
        /// BLE version of the toggle; the flag lives on the control's SourceConfigurationModel, not
        /// on the control itself.
        /// </summary>
        private void BLE_ToggleSourceList(global::ControlBLE.Base control)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                //Picker Method
                control.SourceConfigurationModel.ShowSourceList = !control.SourceConfigurationModel.ShowSourceList;
            });
        }

        private void BLE_HideSourceList(global::ControlBLE.Base control)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                control.SourceConfigurationModel.ShowSourceList = false;
            });
        }

        #endregion

        #region TCP_Commands

        /// <summary>
        /// When feedback reports standby, the source list is toggled before the action is sent. MU,
        /// VM and VP below follow the same rule.
        /// </summary>
        private void MSR_SB(Models.ControlItem control)
        {
            if (control.Client.FeedbackStatus.FeedbackModel.Standby)
            {
                TCP_ToggleSourceList(control);
            }
            ActionSend(control, "#MSR SB");
        }

        private void MSR_MU(Models.ControlItem control)
        {
            if (control.Client.FeedbackStatus.FeedbackModel.Standby)
            {
                TCP_ToggleSourceList(control);
            }
            ActionSend(control, "#MSR MU");
        }

        private void MSR_VM(Models.ControlItem control)
        {
            if (control.Client.FeedbackStatus.FeedbackModel.Standby)
            {
                TCP_ToggleSourceList(control);
            }
            ActionSend(control, "#MSR VM");
        }

        private void MSR_VP(Models.ControlItem control)
        {
            if (control.Client.FeedbackStatus.FeedbackModel.Standby)
            {
                TCP_ToggleSourceList(control);
            }
            ActionSend(control, "#MSR VP");
        }

        /// <summary>
        /// Each source command hides the picker and sends one fixed action string; SRC1 to SRC11
        /// differ only in that string.
        /// </summary>
        private void MSR_SRC0(Models.ControlItem control)
        {
            TCP_HideSourceList(control);
            ActionSend(control, "#MSR CD");
        }

        private void MSR_SRC1(Models.ControlItem control)
        {
            TCP_HideSourceList(control);
            ActionSend(control, "#MSR RD");
        }

        private void MSR_SRC2(Models.ControlItem control)
        {
            TCP_HideSourceList(control);
            ActionSend(control, "#MSR AX");
        }

        private void MSR_SRC3(Models.ControlItem control)
        {
            TCP_HideSourceList(control);
            ActionSend(control, "#MSR TV");
        }

        private void MSR_SRC4(Models.ControlItem control)
        {
            TCP_HideSourceList(control);
            ActionSend(control, "#MSR TA");
        }

        private void MSR_SRC5(Models.ControlItem control)
        {
            TCP_HideSourceList(control);
            ActionSend(control, "#MSR SA");
        }

        private void MSR_SRC6(Models.ControlItem control)
        {
            TCP_HideSourceList(control);
            ActionSend(control, "#MSR DC");
        }

        private void MSR_SRC7(Models.ControlItem control)
        {
            TCP_HideSourceList(control);
            ActionSend(control, "#MSR CB");
        }

        private void MSR_SRC8(Models.ControlItem control)
        {
            TCP_HideSourceList(control);
            ActionSend(control, "#MSR DV");
        }

        private void MSR_SRC9(Models.ControlItem control)
        {
            TCP_HideSourceList(control);
            ActionSend(control, "#MSR V1");
        }

        private void MSR_SRC10(Models.ControlItem control)
        {
            TCP_HideSourceList(control);
            ActionSend(control, "#MSR V2");
        }

        private void MSR_SRC11(Models.ControlItem control)
        {
            TCP_HideSourceList(control);
            ActionSend(control, "#MSR GA");
        }

        /// <summary>
        /// async void: callers continue at once, so quick presses can send overlapping actions with
        /// no guard like the BLE one.
        /// </summary>
        private async void ActionSend(Models.ControlItem control, string action)
        {
            await control.Client.SendAction_Async(action);
        }

        /// <summary>
        /// Records which control's slider is being dragged; SVN_Send and SVN_End act only for that
        /// same address.
        /// </summary>
        private async void SVN_Start(Models.ControlItem control)
        {
            TCP_SliderAddress = control.IPAddress.ToString();
            TCP_VolumeSliderActive = true;
        }

        /// <summary>
        /// Sends intermediate volume values during a drag. It is ignored in standby, when no drag
        /// has started, or for a different control. VolumeProgress is scaled by 100 and
        /// Convert.ToInt32 rounds half to even: 0.625 gives 62.5, sent as "62". The send is not
        /// awaited.
        /// </summary>
        private async void SVN_Send(Models.ControlItem control)
        {
            if (control.Client.FeedbackStatus.FeedbackModel.Standby) { return; }
            if (!TCP_VolumeSliderActive) { return; }
            if (TCP_SliderAddress != control.IPAddress.ToString()) { return; }

            int ConvertedProgress = Convert.ToInt32(control.Client.FeedbackStatus.FeedbackModel.VolumeProgress * 100);
            string ConvertedString = ConvertedProgress.ToString();

            control.Client.SendAction_SVN(ConvertedString);
        }

        /// <summary>
        /// Sends the final volume with the same scaling and waits for it, then clears the drag
        /// state so later moves are ignored until the next SVN_Start.
        /// </summary>
        private async void SVN_End(Models.ControlItem control)
        {
            if (control.Client.FeedbackStatus.FeedbackModel.Standby) { return; }
            if (!TCP_VolumeSliderActive) { return; }
            if (TCP_SliderAddress != control.IPAddress.ToString()) { return; }

            int ConvertedProgress = Convert.ToInt32(control.Client.FeedbackStatus.FeedbackModel.VolumeProgress * 100);
            string ConvertedString = ConvertedProgress.ToString();

            await control.Client.SendAction_FinalSVN(ConvertedString);
            TCP_VolumeSliderActive = false;
            TCP_SliderAddress = null;
        }
        #endregion

        #region BLE_Commands
        /// <summary>
        /// When the BLE control reports standby, the source list is toggled before the short action
        /// code is sent; MU, VM and VP do the same.
        /// </summary>
        private void BLE_MSR_SB(global::ControlBLE.Base control)
        {
            if (control.ControlModel.Standby)
            {
                BLE_ToggleSourceList(control);
            }

            BLE_ActionSend(control, "SB");
        }

        private void BLE_MSR_MU(global::ControlBLE.Base control)
        {
            if (control.ControlModel.Standby)
            {
                BLE_ToggleSourceList(control);
            }

            BLE_ActionSend(control, "MU");
        }

        private void BLE_MSR_VM(global::ControlBLE.Base control)
        {
            if (control.ControlModel.Standby)
            {
                BLE_ToggleSourceList(control);
            }

            BLE_ActionSend(control, "VM");
        }

        private void BLE_MSR_VP(global::ControlBLE.Base control)
        {
            if (control.ControlModel.Standby)
            {
                BLE_ToggleSourceList(control);
            }

            BLE_ActionSend(control, "VP");
        }

        /// <summary>
        /// BLE sources are chosen by index string, "0" to "11", through SelectSourceCommand rather
        /// than an action text.
        /// </summary>
        private void BLE_MSR_SRC0(global::ControlBLE.Base control)
        {
            BLE_HideSourceList(control);
            BLE_ActionSelectSource(control, "0");
        }

        private void BLE_MSR_SRC1(global::ControlBLE.Base control)
        {
            BLE_HideSourceList(control);
            BLE_ActionSelectSource(control, "1");
        }

        private void BLE_MSR_SRC2(global::ControlBLE.Base control)
        {
            BLE_HideSourceList(control);
            BLE_ActionSelectSource(control, "2");
        }

        private void BLE_MSR_SRC3(global::ControlBLE.Base control)
        {
            BLE_HideSourceList(control);
            BLE_ActionSelectSource(control, "3");
        }

        private void BLE_MSR_SRC4(global::ControlBLE.Base control)
        {
            BLE_HideSourceList(control);
            BLE_ActionSelectSource(control, "4");
        }

        private void BLE_MSR_SRC5(global::ControlBLE.Base control)
        {
            BLE_HideSourceList(control);
            BLE_ActionSelectSource(control, "5");
        }

        private void BLE_MSR_SRC6(global::ControlBLE.Base control)
        {
            BLE_HideSourceList(control);
            BLE_ActionSelectSource(control, "6");
        }

        private void BLE_MSR_SRC7(global::ControlBLE.Base control)
        {
            BLE_HideSourceList(control);
            BLE_ActionSelectSource(control, "7");
        }

        private void BLE_MSR_SRC8(global::ControlBLE.Base control)
        {
            BLE_HideSourceList(control);
            BLE_ActionSelectSource(control, "8");
        }

        private void BLE_MSR_SRC9(global::ControlBLE.Base control)
        {
            BLE_HideSourceList(control);
            BLE_ActionSelectSource(control, "9");
        }

        private void BLE_MSR_SRC10(global::ControlBLE.Base control)
        {
            BLE_HideSourceList(control);
            BLE_ActionSelectSource(control, "10");
        }

        private void BLE_MSR_SRC11(global::ControlBLE.Base control)
        {
            BLE_HideSourceList(control);
            BLE_ActionSelectSource(control, "11");
        }

        /// <summary>
        /// Shared by all BLE controls and both send paths: while one command is in flight, any
        /// other BLE action or source press is dropped, not queued.
        /// </summary>
        private bool BLE_IsSending = false;

        /// <summary>
        /// If a second press arrives before SendMSRCommand finishes, it returns at once and that
        /// press is lost.
        /// </summary>
        private async void BLE_ActionSend(global::ControlBLE.Base control, string action)
        {
            if (BLE_IsSending == true) { return; }

            BLE_IsSending = true;
            await control.ControlModel.SendMSRCommand(action);
            BLE_IsSending = false;
        }

        /// <summary>
        /// Uses the same guard as BLE_ActionSend, so an action and a source choice cannot be sent
        /// at the same time.
        /// </summary>
        private async void BLE_ActionSelectSource(global::ControlBLE.Base control, string action)
        {
            if (BLE_IsSending == true) { return; }

            BLE_IsSending = true;
            await control.ControlModel.SelectSourceCommand(action);
            BLE_IsSending = false;
        }

        /// <summary>
        /// Only sets the shared flag; with no device recorded, a Send or End from any BLE control
        /// is accepted while it is set.
        /// </summary>
        private void BLE_SVN_Start(global::ControlBLE.Base control)
        {
            BLE_VolumeSliderActive = true;
        }

        /// <summary>
        /// Same scaling as the TCP slider (0.625 gives "62"). SendSVNCommand is not awaited and
        /// does not go through BLE_IsSending, so volume updates are never dropped by that guard.
        /// </summary>
        private void BLE_SVN_Send(global::ControlBLE.Base control)
        {
            if (control.ControlModel.Standby) { return; }
            if (!BLE_VolumeSliderActive) { return; }

            int ConvertedProgress = Convert.ToInt32(control.ControlModel.VolumeProgress * 100);
            string ConvertedString = ConvertedProgress.ToString();

            control.ControlModel.SendSVNCommand(ConvertedString);
        }

        /// <summary>
        /// The final value is awaited before the flag is cleared, so a late Send during that wait
        /// is still accepted.
        /// </summary>
        private async void BLE_SVN_End(global::ControlBLE.Base control)
        {
            if (control.ControlModel.Standby) { return; }
            if (!BLE_VolumeSliderActive) { return; }

            int ConvertedProgress = Convert.ToInt32(control.ControlModel.VolumeProgress * 100);
            string ConvertedString = ConvertedProgress.ToString();

            await control.ControlModel.SendSVNFinalCommand(ConvertedString);
            BLE_VolumeSliderActive = false;
        }
        #endregion

    }

}
