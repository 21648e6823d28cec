/*
 * Drives the BLE device settings screens. It loads device, source, network and configuration data
 * into the shared Base control, and it stores single settings and source setups. It also opens
 * child pages for WPS, Wi-Fi scanning, static IP, updates and the source overview.
 * Control.IsGetting acts as a busy flag shared with other view models: Init waits for it to clear
 * and holds it during its queries, and both SetConfigItem and the network change handler return
 * early while it is set. Init must run before the commands are used, since every command
 * dereferences Control and Init subscribes to NetworkModel changes. Outcomes are reported through
 * ShowToastNotification, whose toast properties the views bind to.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using ControlBLE;
using ControlBLE.Models;
using MvvmHelpers;
using Xamarin.Forms;

namespace Valbedor.ViewModels.ControlBLE
{
    public class ConfigurationViewModel : BaseViewModel
    {
        private Base _Control;
        public Base Control
        {
            get { return _Control; }
            set { _Control = value; OnPropertyChanged(); }
        }

        private bool isFetching;
        public bool IsFetching
        {
            get => isFetching;
            set { isFetching = value; OnPropertyChanged(); }
        }

        private bool isSaving;
        public bool IsSaving
        {
            get => isSaving;
            set { isSaving = value; OnPropertyChanged(); }
        }

        private bool isUpdating;
        public bool IsUpdating
        {
            get => isUpdating;
            set { isUpdating = value; OnPropertyChanged(); }
        }

        private bool isFetched;

        private bool sourceConfigOverview_IsVisible;
        public bool SourceConfigOverview_IsVisible
        {
            get => sourceConfigOverview_IsVisible;
            set => SetProperty(ref sourceConfigOverview_IsVisible, value);
        }

        public ICommand SetConfigCommand { get; set; }
        public ICommand SetMaxVolumeCommand { get; set; }
        public ICommand EnableWPSCommand { get; set; }
        public ICommand ScanWiFiCommand { get; set; }
        public ICommand EnableAPModeCommand { get; set; }
        public ICommand ForgetAccessPointCommand { get; set; }
        public ICommand WiFiDHCPCommand { get; set; }
        public ICommand EthernetDHCPCommand { get; set; }
        public ICommand SetDHCPCommand { get; set; }
        public ICommand ExitDHCPCommand { get; set; }
        public ICommand ShowSourceOverviewCommand { get; set; }
        public ICommand StoreSourceConfigCommand { get; set; }
        public ICommand BluetoothPairedDevicesCommand { get; set; }
        public ICommand CheckUpdateCommand { get; set; }
        public ICommand FactoryResetCommand { get; set; }

        /// <summary>
        /// isDHCP holds the DHCP flag as it was when the static IP page opened, so ExitDHCP can put
        /// it back if the user leaves without storing.
        /// </summary>
        private bool isDHCP;
        private bool disconnect;

        private SourceItemModel selectedSource;
        public SourceItemModel SelectedSource
        {
            get => selectedSource;
            set
            {
                SetProperty(ref selectedSource, value);
                ConfigureSelectedSource(selectedSource);
            }
        }

        private string configuringSource;
        public string ConfiguringSource
        {
            get => configuringSource;
            set => SetProperty(ref configuringSource, value);
        }

        private int selectedIndex;
        public int SelectedIndex
        {
            get => selectedIndex;
            set => SetProperty(ref selectedIndex, value);
        }

        private readonly OnOffToBoolConverter OnOffToBool = new OnOffToBoolConverter();
        private readonly BoolToStringConverter BoolToString = new BoolToStringConverter();

        private bool toastNotification_IsVisible;
        public bool ToastNotification_IsVisible
        {
            get => toastNotification_IsVisible;
            set => SetProperty(ref toastNotification_IsVisible, value);
        }

        private bool toastNotification_IsSet;
        public bool ToastNotification_IsSet
        {
            get => toastNotification_IsSet;
            set => SetProperty(ref toastNotification_IsSet, value);
        }

        private string toastNotification_Title;
        public string ToastNotification_Title
        {
            get => toastNotification_Title;
            set => SetProperty(ref toastNotification_Title, value);
        }

        private string toastNotification_Message;
        public string ToastNotification_Message
        {
            get => toastNotification_Message;
            set => SetProperty(ref toastNotification_Message, value);
        }

        private string storeItem;

        public ConfigurationViewModel()
        {
            // SetConfigCommand takes the configuration key as its parameter, and SetConfigItem
            // passes it unchanged to Store_ConfigItem.
            SetConfigCommand = new Command<string>(SetConfigItem);
            
            EnableWPSCommand = new Command(EnableWPS);
           
            ScanWiFiCommand = new Command(WiFiScan);
           
            StoreSourceConfigCommand = new Command(StoreSourceConfig);
            
            EnableAPModeCommand = new Command(APMode);
           
            ForgetAccessPointCommand = new Command(ForgetAccessPoint);
            
            WiFiDHCPCommand = new Command(WiFiDHCP);

            EthernetDHCPCommand = new Command(EthernetDHCP);

            SetDHCPCommand = new Command(SetDHCP);
          
            ExitDHCPCommand = new Command(ExitDHCP);
            
            BluetoothPairedDevicesCommand = new Command(BluetoothPairedDevices);
            
            CheckUpdateCommand = new Command(CheckForUpdate);
            
            FactoryResetCommand = new Command(FactoryReset);

            ShowSourceOverviewCommand = new Command(ShowSourceConfigOverview);

            SelectedIndex = 0;
        }

        /// <summary>
        /// Async void, so callers cannot await it; ControlViewModel pushes the page right after
        /// calling it, and the view can show IsFetching until the queries finish.
        /// </summary>
        public async void Init(Base control)
        {
            Device.BeginInvokeOnMainThread(() => { IsFetching = true; });
            Control = control;
            // Polls every 250 ms until no other fetch holds Control.IsGetting and then claims the
            // flag, so two fetches do not run against the same control at once.
            do
            {
                await Task.Delay(250);
            } while (Control.IsGetting);

            Control.IsGetting = true;

            // The argument is read before this call runs, while the later queries read Product
            // after device information has been refreshed.
            await Control.InformationModel.Query_DeviceInformation(Control.InformationModel.Product);

            await Control.SourceConfigurationModel.Config_GetSourceConfig(Control.InformationModel.Product);

            // Network state is queried only for product "210".
            if (Control.InformationModel.Product is "210")
            {
                await Control.NetworkModel.Query_Network();
            }

            await Control.ConfigurationModel.Config_GetConfig(Control.InformationModel.Product);

            Device.BeginInvokeOnMainThread(() => { IsFetching = false; });

            Control.IsGetting = false;

            // The handler is removed before it is added, so repeated Init calls on the same
            // control leave a single subscription; it is attached only after IsGetting has been
            // cleared.
            Control.NetworkModel.PropertyChanged -= NetworkModel_PropertyChanged;
            Control.NetworkModel.PropertyChanged += NetworkModel_PropertyChanged;
        }
        public Task UnloadAsync()
        {
            return Task.CompletedTask;
        }
        /// <summary>
        /// Refreshes device information and configuration while holding IsGetting, then clears
        /// IsGetting and IsBusy before the source configuration query, so that last query runs
        /// without the flag. On any exception the flag is released so later fetches and stores are
        /// not blocked.
        /// </summary>
        public async void Resume(Base control)
        {
            try
            {
                Control = control;
                Control.IsGetting = true;

                await Control.InformationModel.Query_DeviceInformation(Control.InformationModel.Product);
                await Control.ConfigurationModel.Config_GetConfig(Control.InformationModel.Product);

                Control.IsGetting = false;

                IsBusy = false;

                await Control.SourceConfigurationModel.Config_GetSourceConfig(Control.InformationModel.Product);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                if (Control != null)
                {
                    Control.IsGetting = false;
                }
            }
        }
        private void BluetoothPairedDevices()
        {

        }

        private void EnableWPS()
        {
            // The new WPS view model is kept on the ControlManagerViewModel singleton and
            // initialised with this control before the modal page is pushed on the main thread.
            var view = new Views.BLE.WPSEnabled();
            
            ControlManagerViewModel.Instance.BLE_WPSEnabledViewModel = new WPSEnabledViewModel();
            
            var tmodel = ControlManagerViewModel.Instance.BLE_WPSEnabledViewModel;
            view.BindingContext = tmodel;
            tmodel.Init(Control);

            Device.BeginInvokeOnMainThread(async () => { await Application.Current.MainPage.Navigation.PushModalAsync(view); });
        }

        private async void WiFiScan()
        {
            // Follows the same pattern as EnableWPS, but the page is pushed onto the navigation
            // stack instead of shown modally; Init starts the scan at once.
            var view = new Views.BLE.WiFiAccessPoint();
           
            ControlManagerViewModel.Instance.BLE_WiFiAccessPointViewModel = new WiFiAccessPointViewModel();
            var ap = ControlManagerViewModel.Instance.BLE_WiFiAccessPointViewModel;
            view.BindingContext = ap;
            ap.Init(Control);
            
            await Application.Current.MainPage.Navigation.PushAsync(view);
        }

        private async void APMode()
        {
            IsSaving = true;
            // IsSaving brackets the request, and the returned success flag is passed on to the
            // toast.
            var apMode = await Control.NetworkModel.EnableAccessPointMode();

            var apModeItem = "Enable Access Point Mode";

            ShowToastNotification(apMode, "Network", apModeItem);
            IsSaving = false;
        }

        private async void EthernetDHCP()
        {
            // IsEthernet tells SetDHCP and ExitDHCP to work on the LAN fields; the current
            // LAN_dhcp is saved first so ExitDHCP can undo a change made on the page.
            Control.NetworkModel.IsEthernet = true;

            isDHCP = Control.NetworkModel.LAN_dhcp;

            // The StaticIP page binds to this view model, so its edits go straight into
            // Control.NetworkModel.
            var view = new Views.BLE.StaticIP { BindingContext = this };
            
            IsBusy = true;
            
            // The page is pushed before Query_LAN, so it appears at once while IsBusy covers the
            // refresh.
            await Application.Current.MainPage.Navigation.PushAsync(view);
            
            await Control.NetworkModel.Query_LAN();
           
            IsBusy = false;
        }

        private async void WiFiDHCP()
        {
            // Wi-Fi counterpart of EthernetDHCP, working on the WAN fields.
            Control.NetworkModel.IsEthernet = false;

            isDHCP = Control.NetworkModel.WAN_dhcp;

            var view = new Views.BLE.StaticIP { BindingContext = this };
           
            IsBusy = true;
            
            await Application.Current.MainPage.Navigation.PushAsync(view);
            
            await Control.NetworkModel.Query_WAN();
            
            IsBusy = false;
        }

        /// <summary>
        /// The page is closed before storing, and the "Store" title becomes a success or failure
        /// title in ShowToastNotification depending on the result.
        /// </summary>
        private async void SetDHCP()
        {
            await Application.Current.MainPage.Navigation.PopAsync();
            
            IsSaving = true;
            
            if (Control.NetworkModel.IsEthernet)
            {
                storeItem = "Ethernet DHCP/Static";
                
                ShowToastNotification(await Control.NetworkModel.Set_LAN(), "Store", storeItem);
            }
            else
            {
                storeItem = "WiFi DHCP/Static";
               
                var success = await Control.NetworkModel.Set_WAN();
                
                ShowToastNotification(success, "Store", storeItem);
            }
            
            IsSaving = false;
        }

        /// <summary>
        /// Leaves without storing and puts back only the DHCP flag saved when the page opened;
        /// other edited address fields are not restored here.
        /// </summary>
        private async void ExitDHCP()
        {
            await Application.Current.MainPage.Navigation.PopAsync();
           
            if (Control.NetworkModel.IsEthernet)
            {
                Control.NetworkModel.LAN_dhcp = isDHCP;
            }
            else
            {
                Control.NetworkModel.WAN_dhcp = isDHCP;
            }
        }

        private async void ForgetAccessPoint()
        {
            // Nothing is sent to the device unless the user picks OK.
            var forget = await Application.Current.MainPage.DisplayAlert("Forget Wi-Fi Network", "Select OK to forget the connected Wi-Fi Network.", "OK", "Cancel");
            
            if (forget)
            {
                var forgot = await Control.NetworkModel.ForgetAccessPoint();
                
                var forgotItem = "Forget Wi-Fi Network";
               
                ShowToastNotification(forgot, "Network", forgotItem);
                
                if (forgot)
                {
                    Control.NetworkModel.WAN_ssid = "none";
                    Control.NetworkModel.WAN_ipaddr = "0.0.0.0";
                }
            }
        }

        private void CheckForUpdate()
        {
            var view = new Views.BLE.Update();
            
            var tmodel = new UpdateViewModel();
            
            view.BindingContext = tmodel;
            
            tmodel.Init(Control);

            Device.BeginInvokeOnMainThread(async () => { await Application.Current.MainPage.Navigation.PushModalAsync(view); });
        }

        private async void FactoryReset()
        {
            var reset = await Application.Current.MainPage.DisplayAlert("Factory Restore", "Select Continue to restore your device to it's default configuration.", "Continue", "Cancel");
           
            if (reset)
            {
                // IsBooting is set before the reset is sent; afterwards the BLE link is closed and
                // navigation returns to the root page.
                Control.DeviceStatusModel.IsBooting = true;
                
                await Control.ConfigurationModel.FactoryReset();
                
                await Control.Disconnect();
                
                await Application.Current.MainPage.Navigation.PopToRootAsync();
            }
        }

        /// <summary>
        /// Runs on every SelectedSource assignment. A null selection throws on selected.Number,
        /// which is caught and mapped to "0".
        /// </summary>
        private void ConfigureSelectedSource(SourceItemModel selected)
        {
            try
            {
                ConfiguringSource = selected.Number;
            }
            catch (Exception)
            {
                ConfiguringSource = "0";
            }
        }

        private void ShowSourceConfigOverview()
        {
            var view = new Views.BLE.SourceConfiguration() { BindingContext = this };

            Device.BeginInvokeOnMainThread(async () => { await Application.Current.MainPage.Navigation.PushAsync(view); });
        }

        private void StoreSourceConfig()
        {
            // The whole store runs inside a main-thread callback, so IsSaving changes happen on
            // the UI thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                IsSaving = true;
                var result = await Control.SourceConfigurationModel.StoreSourceConfig(Control.InformationModel.Product);
                IsSaving = false;
                ShowToastNotification(result, "Store", "Sources");
            });
        }

        /// <summary>
        /// Returns without storing when there is no control or while Init or Resume holds
        /// IsGetting, so no store is sent during a fetch.
        /// </summary>
        private async void SetConfigItem(string key)
        {
            if (Control is null)
            {
                return;
            }

            if (Control.IsGetting)
            {
                return;
            }

            Device.BeginInvokeOnMainThread(() => { IsSaving = true; });

            var response = await Control.ConfigurationModel.Store_ConfigItem(key);

            Device.BeginInvokeOnMainThread(() => { IsSaving = false; });

            // response.Item names the stored setting and becomes the toast message.
            ShowToastNotification(response.Successful, "Store", response.Item);

            // Changing btvolctrl prompts for a reboot, and the answer is kept in disconnect.
            if (key == "btvolctrl")
            {
                Device.BeginInvokeOnMainThread(async () => disconnect = await Application.Current.MainPage.DisplayAlert("Reboot Required", "Disconnect now to apply Bluetooth Volume Control.", "Reboot", "Later"));
            }
        }

        /// <summary>
        /// Only the "Store" title is rewritten from state; other titles such as "Network", "Wi-Fi"
        /// or "Ethernet" are shown as given, and state is copied to ToastNotification_IsSet for the
        /// view.
        /// </summary>
        public void ShowToastNotification(bool state, string title, string message)
        {
            if (title == "Store")
            {
                if (state)
                {
                    title = "Store Successful.";
                }
                else
                {
                    title = "Store Failed!";
                }
            }

            Device.BeginInvokeOnMainThread(async () =>
            {
                // Hides any toast that is showing and waits 1200 ms, looping again only if another
                // call made a toast visible during that wait. Example: a call arriving while a
                // toast is up hides it, waits 1200 ms, then shows its own toast for 3700 ms.
                do
                {
                    ToastNotification_IsVisible = false;
                    await Task.Delay(1200);
                }
                while (ToastNotification_IsVisible);

                ToastNotification_IsVisible = true;
                ToastNotification_Title = title;
                ToastNotification_Message = message;
                ToastNotification_IsSet = state;
                await Task.Delay(3700);
                ToastNotification_IsVisible = false;
            });
        }

        /// <summary>
        /// Runs for every NetworkModel property change but acts only on LANState and WANState, and
        /// does nothing while IsGetting is set.
        /// </summary>
        private async void NetworkModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (Control.IsGetting)
            {
                return;
            }

            switch (e.PropertyName)
            {
                case "LANState":

                    if ((sender as NetworkModel).LANState == "connected")
                    {
                        await Task.Delay(5000);

                        do
                        {
                            await Control.NetworkModel.Query_LAN();
                            if (Control.NetworkModel.LAN_ipaddr == "0.0.0.0")
                            {
                                await Task.Delay(5000);
                            }
                        } while (Control.NetworkModel.LAN_ipaddr == "0.0.0.0" && Control.NetworkModel.LANState == "connected");

                        await Control.NetworkModel.Query_LAN();

                        ShowToastNotification(true, "Ethernet", "Connected");
                    }
                    else
                    {
                        ShowToastNotification(false, "Ethernet", "Disconnected");

                        await Control.NetworkModel.Query_LAN();
                    }

                    Control.IsBusy = false;

                    break;

                case "WANState":

                    // The Wi-Fi toast appears as soon as the state changes; the WAN address and
                    // SSID are then polled every 5 s with the same exit rule as the LAN case.
                    if ((sender as NetworkModel).WANState == "connected")
                    {
                        ShowToastNotification(true, "Wi-Fi", "Connected");

                        await Task.Delay(5000);

                        do
                        {
                            await Control.NetworkModel.Query_WAN();
                            await Control.NetworkModel.Query_SSID();
                            if (Control.NetworkModel.WAN_ipaddr == "0.0.0.0")
                            {
                                await Task.Delay(5000);
                            }
                        } while (Control.NetworkModel.WAN_ipaddr == "0.0.0.0" && Control.NetworkModel.WANState == "connected");
                    }
                    else
                    {
                        ShowToastNotification(false, "Wi-Fi", "Disconected");
                        
                        // On a disconnect the handler waits 5 s before refreshing WAN and SSID.
                        await Task.Delay(5000);

                        await Control.NetworkModel.Query_WAN();
                        await Control.NetworkModel.Query_SSID();
                    }

                    IsBusy = false;

                    // Both busy flags are cleared. Control.IsBusy is the flag
                    // WiFiAccessPointViewModel sets after sending a connect, so a WANState change
                    // ends that wait.
                    Control.IsBusy = false;

                    break;
            }
        }
    }
}
