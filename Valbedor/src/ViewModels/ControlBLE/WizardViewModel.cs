/*
 * Runs the BLE device setup wizard. Init reads the configuration, plus network state for product
 * "210", and then listens to the network model. The navigation commands push wizard pages, all
 * bound to the wizard view model held by ControlManagerViewModel. When the LAN or WAN link reports
 * "connected", the device is polled until it reports an address, and NetworkStatus or
 * NetworkStatus_WiFi moves from "1" to "2" with ShowNext on. When a link drops, the status is set
 * back to "0". Exit and complete both detach, disconnect and pop to the root page.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Valbedor.Views.BLE;
using MvvmHelpers;
using Valbedor.Utils;

namespace Valbedor.ViewModels.ControlBLE
{
    public class WizardViewModel : BaseViewModel
    {
        private global::ControlBLE.Base _Control;
        private bool isSaving;
        private bool showNext;
        private bool showCancel;
        private bool showSkip;
        private string networkStatus;
        private string networkStatus_WiFi;

        public global::ControlBLE.Base Control
        {
            get
            {
                return _Control;
            }
            set
            {
                _Control = value;
                OnPropertyChanged(nameof(Control));
            }
        }

        /// <summary>
        /// Set by SetConfigItem and held true for the whole time a store runs, plus 750 ms after
        /// it.
        /// </summary>
        public bool IsSaving
        {
            get
            {
                return isSaving;
            }
            set
            {
                isSaving = value;
                OnPropertyChanged(nameof(IsSaving));
            }
        }

        /// <summary>
        /// ShowNext, ShowSkip, ShowCancel and the two status strings use SetProperty, so they
        /// notify only on a real change. Control and IsSaving announce every set.
        /// </summary>
        public bool ShowNext
        {
            get
            {
                return showNext;
            }
            set
            {
                SetProperty(ref showNext, value);
            }
        }

        public bool ShowSkip
        {
            get
            {
                return showSkip;
            }
            set
            {
                SetProperty(ref showSkip, value);
            }
        }

        public bool ShowCancel
        {
            get
            {
                return showCancel;
            }
            set
            {
                SetProperty(ref showCancel, value);
            }
        }

        public string NetworkStatus
        {
            get
            {
                return networkStatus;
            }
            set
            {
                SetProperty(ref networkStatus, value);
            }
        }

        public string NetworkStatus_WiFi
        {
            get
            {
                return networkStatus_WiFi;
            }
            set
            {
                SetProperty(ref networkStatus_WiFi, value);
            }
        }


        public ICommand SetConfigCommand { get; set; }
        public ICommand SetTypeCommand { get; set; }

        public ICommand EthernetConnectionCommand { get; set; }
        public ICommand WiFiConnectionMethodCommand { get; set; }
        public ICommand EnableWPSCommand { get; set; }
        public ICommand ScanWiFiCommand { get; set; }
        public ICommand CancelNetworkCommand { get; set; }


        public ICommand Wizard_ExitCommand { get; set; }
        public ICommand Wizard_SetupCompleteCommand { get; set; }

        public ICommand Wizard_ConnectionsCommand { get; set; }

        public ICommand Navigate_DeviceNameCommand { get; set; }
        public ICommand Navigate_OutputCommand { get; set; }
        public ICommand Navigate_NetworkCommand { get; set; }

        public ICommand Navigate_EthernetCommand { get; set; }
        public ICommand Navigate_WiFiCommand { get; set; }

        public ICommand Navigate_CompleteCommand { get; set; }


        /// <summary>
        /// The initial state has no Next button, a visible Skip, and both link statuses at "0"
        /// until a network event or page navigation updates them.
        /// </summary>
        public WizardViewModel()
        {
            Wizard_ExitCommand = new Command(Wizard_Exit);
            Wizard_SetupCompleteCommand = new Command(Wizard_Complete);

            Wizard_ConnectionsCommand = new Command(Wizard_Connections);

            // The int parameter is passed on unchanged as the application type to store for this
            // product.
            Navigate_DeviceNameCommand = new Command<int>(Navigate_DeviceName);
            Navigate_OutputCommand = new Command(Navigate_Output);
            Navigate_NetworkCommand = new Command(Navigate_Network);
            Navigate_WiFiCommand = new Command(Navigate_WiFi);
            Navigate_EthernetCommand = new Command(Navigate_Ethernet);
            Navigate_CompleteCommand = new Command(Navigate_Complete);


            IsBusy = false;
            ShowNext = false;
            ShowSkip = true;

            NetworkStatus = "0";
            NetworkStatus_WiFi = "0";

            SetConfigCommand = new Command<string>(SetConfigItem);

            EnableWPSCommand = new Command(EnableWPS);
            ScanWiFiCommand = new Command(WiFiScan);

        }

        public async void Init(global::ControlBLE.Base control)
        {
            Control = control;
            // IsGetting doubles as a guard for the other handlers: while it is true, SetConfigItem
            // and the network handler do nothing.
            if (Control.IsGetting) return;

            Control.IsGetting = true;

            // Only product "210" also queries the network. Products other than the three listed
            // get no reads at all.
            if (Control.InformationModel.Product == "210")
            {
                // The reads are queued to the main thread and awaited there, not here, so
                // IsGetting is cleared below without waiting for them to finish.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Control.ConfigurationModel.Config_GetMHR();
                    await Control.NetworkModel.Query_Network();
                });
            }
            else if (Control.InformationModel.Product == "B12")
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Control.ConfigurationModel.Config_GetMHR();
                });
            }
            else if (Control.InformationModel.Product == "BTR")
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Control.ConfigurationModel.Config_GetMHR();
                });
            }

            Control.IsGetting = false;


            // An early return at the guard above skips this subscription. Every call that gets
            // past the guard adds another handler.
            Control.NetworkModel.PropertyChanged += NetworkModel_PropertyChanged;
        }

        void Wizard_Connections()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // The page binds to the instance held by ControlManagerViewModel, not to this
                // object. The two share state only if the manager holds this one.
                await Application.Current.MainPage.Navigation.PushAsync(
                    new Wizard_Connections { BindingContext = ControlManagerViewModel.Instance.BLE_WizardViewModel }
                );
            });
        }

        private async void Navigate_DeviceName(int type)
        {
            // The config store is awaited before the page is pushed, so the device-name page opens
            // only after the store call returns.
            await Control.SourceConfigurationModel.StoreApplicationConfig(Control.InformationModel.Product, type);

            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.Navigation.PushAsync(
                    new Wizard_DeviceName { BindingContext = ControlManagerViewModel.Instance.BLE_WizardViewModel }
                );
            });
        }

        private void Navigate_Output()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.Navigation.PushAsync(
                   new Wizard_Output { BindingContext = ControlManagerViewModel.Instance.BLE_WizardViewModel }
                );
            });
        }

        private void Navigate_Network()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.Navigation.PushAsync(
                   new Wizard_Network { BindingContext = ControlManagerViewModel.Instance.BLE_WizardViewModel }
                );
            });
        }

        private void Navigate_Ethernet()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.Navigation.PushAsync(
                    new Wizard_Ethernet { BindingContext = ControlManagerViewModel.Instance.BLE_WizardViewModel }
                );

                if (Control.NetworkModel.LAN_ipaddr == "0.0.0.0")
                {
                    NetworkStatus = "0";
                    ShowNext = false;
                }
                else
                {
                    NetworkStatus = "2";
                    ShowNext = true;
                }
            });
        }

        private void Navigate_WiFi()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.Navigation.PushAsync(
                    new Wizard_WiFi { BindingContext = ControlManagerViewModel.Instance.BLE_WizardViewModel }
                );

                // Uses the same check as the Ethernet page, applied to the WAN address and the
                // WiFi status field.
                if (Control.NetworkModel.WAN_ipaddr == "0.0.0.0")
                {
                    NetworkStatus_WiFi = "0";
                    ShowNext = false;
                }
                else
                {
                    NetworkStatus_WiFi = "2";
                    ShowNext = true;
                }
            });
        }

        private void Navigate_Complete()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.Navigation.PushAsync(
                    new Wizard_Complete { BindingContext = ControlManagerViewModel.Instance.BLE_WizardViewModel }
                );
            });
        }

        private async void Wizard_Exit()
        {
            // Detaches before disconnecting, so no network updates reach this view model during or
            // after the disconnect.
            Unsubscribe();

            await Control.Disconnect();

            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.Navigation.PopToRootAsync();
            });
        }

        private async void Wizard_Complete()
        {
            Unsubscribe();

            // Sends the completion step to the device first, then disconnects, and only then
            // returns to the root page.
            await Control.ConfigurationModel.Config_WizardComplete();

            await Control.Disconnect();

            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.Navigation.PopToRootAsync();
            });
        }

        private async void SetConfigItem(string key)
        {
            // Store requests are dropped while Init is in progress.
            if (Control.IsGetting) return;

            IsSaving = true;
            await Control.ConfigurationModel.Store_ConfigItem(key);
            // Keeps IsSaving true for 750 ms after the store returns, so the saving state stays on
            // screen briefly.
            await Task.Delay(750);
            IsSaving = false;
        }

        private async void NetworkModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (Control.IsGetting) return;
            

            if (e.PropertyName == nameof(global::ControlBLE.Models.NetworkModel.LANState))
            {
                if ((sender as global::ControlBLE.Models.NetworkModel).LANState == "connected")
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        NetworkStatus = "1";
                    });

                    // After a 5 s wait, the loop polls the LAN and sleeps 5 s after each empty
                    // answer. If the address appears on the third query, Next appears about 15 s
                    // after "connected", plus the query times. The loop also ends if the link
                    // drops.
                    await Task.Delay(5000);

                    do
                    {
                        await Control.NetworkModel.Query_LAN();

                        if (Control.NetworkModel.LAN_ipaddr == "0.0.0.0")
                            await Task.Delay(5000);
                    }
                    while (Control.NetworkModel.LAN_ipaddr == "0.0.0.0" && Control.NetworkModel.LANState == "connected");

                    // False if the link dropped before an address arrived. It keeps the update tied to a real address.
                    if (Control.NetworkModel.LAN_ipaddr != "0.0.0.0")
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            NetworkStatus = "2";
                            ShowNext = true;
                            ShowCancel = false;
                        });
                    }
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        NetworkStatus = "0";
                        // Resets the cached LAN address, so a later Navigate_Ethernet reports no
                        // address until a new query fills it.
                        Control.NetworkModel.LAN_ipaddr = "0.0.0.0";
                        ShowNext = false;
                        ShowCancel = true;
                    });
                }
            }

            if (e.PropertyName == nameof(global::ControlBLE.Models.NetworkModel.WANState))
            {
                if ((sender as global::ControlBLE.Models.NetworkModel).WANState == "connected")
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        NetworkStatus_WiFi = "1";
                    });

                    await Task.Delay(5000);

                    do
                    {
                        await Control.NetworkModel.Query_WAN();
                        // Each WAN round also refreshes the SSID, so the network name is current
                        // when the address arrives.
                        await Control.NetworkModel.Query_SSID();

                        if (Control.NetworkModel.WAN_ipaddr == "0.0.0.0")
                            await Task.Delay(5000);
                    }
                    while (Control.NetworkModel.WAN_ipaddr == "0.0.0.0" && Control.NetworkModel.WANState == "connected");

                    if (Control.NetworkModel.WAN_ipaddr != "0.0.0.0")
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            NetworkStatus_WiFi = "2";
                            ShowNext = true;
                            ShowCancel = false;
                        });
                    }
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        NetworkStatus_WiFi = "0";
                        ShowNext = false;
                        ShowCancel = true;
                    });
                }

                // IsBusy is cleared after every WAN state change. For "connected", that happens
                // only once polling has ended. LAN changes leave IsBusy untouched.
                IsBusy = false;
            }
        }

        private void WiFiConnection()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Unlike the page-entry check, no address here gives "1" rather than "0".
                if (Control.NetworkModel.WAN_ipaddr == "0.0.0.0")
                {
                    NetworkStatus_WiFi = "1";
                    ShowNext = false;
                }
                else
                {
                    NetworkStatus_WiFi = "2";
                    ShowNext = true;
                }
            });
        }

        private void EnableWPS()
        {
            // A fresh WPS view model replaces any earlier one in the manager. Init subscribes it
            // to this Control before the modal page opens.
            ControlManagerViewModel.Instance.BLE_WPSEnabledViewModel = new WPSEnabledViewModel();
            var vm = ControlManagerViewModel.Instance.BLE_WPSEnabledViewModel;
            vm.Init(Control);

            Device.BeginInvokeOnMainThread(async () =>
            {
                NetworkStatus_WiFi = "1";

                await Application.Current.MainPage.Navigation.PushModalAsync(
                   new WPSEnabled { BindingContext = vm }
                );
            });
        }

        private void WiFiScan()
        {
            // Same as EnableWPS, but for access-point scanning, and it opens as a normal pushed
            // page rather than a modal one.
            ControlManagerViewModel.Instance.BLE_WiFiAccessPointViewModel = new WiFiAccessPointViewModel();
            var vm = ControlManagerViewModel.Instance.BLE_WiFiAccessPointViewModel;
            vm.Init(Control);

            Device.BeginInvokeOnMainThread(async () =>
            {
                NetworkStatus_WiFi = "1";

                await Application.Current.MainPage.Navigation.PushAsync(
                    new WiFiAccessPoint { BindingContext = vm }
                );
            });
        }

        private void Unsubscribe()
        {
            // Removes one subscription from the current Control. This matches Init only while
            // Control hasn't been replaced.
            Control.NetworkModel.PropertyChanged -= NetworkModel_PropertyChanged;
        }
    }
}
