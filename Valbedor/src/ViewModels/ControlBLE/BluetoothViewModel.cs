/*
 * Backs the pages that list paired Bluetooth devices and let the user connect, disconnect, forget,
 * or switch audio input to one of them. The commands built in the constructor call private
 * handlers, which go through Control.BluetoothDevicesModel (and Control.ControlModel for audio
 * input) and then reload the list with RefreshPairedList. ActionDevice holds the device a handler
 * works on. Its IsBusy flag is set before a request and cleared either by the handler or by the
 * static connect and disconnect events when one arrives for its address. Init or Resume must set
 * Control before any command runs, because every handler dereferences it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Valbedor.Views.BLE;
using MvvmHelpers;
using Xamarin.Forms;
using Control = ControlBLE.Base;
using ControlBLE.Models;

namespace Valbedor.ViewModels.ControlBLE
{
    public class BluetoothViewModel : BaseViewModel
    {
        /// <summary>
        /// Compared against FriendlyName in ForgetAllPairedDevices; a device with a matching name
        /// is never forgotten by that command.
        /// </summary>
        private string HardwareDeviceName;

        private Control _Control;
        public Control Control
        {
            get { return _Control; }
            set
            {
                _Control = value;
                OnPropertyChanged();
            }
        }

        private ObservableCollection<BluetoothPairedModel> bluetoothPairedDevices;
        public ObservableCollection<BluetoothPairedModel> BluetoothPairedDevices
        {
            get { return bluetoothPairedDevices; }
            set
            {
                bluetoothPairedDevices = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The setter raises the change with the new value and then sets the field back to null, so
        /// after any non-null set the getter returns null and the next set is again treated as a
        /// change.
        /// </summary>
        private BluetoothPairedModel selectedPairedDevice;
        public BluetoothPairedModel SelectedPairedDevice
        {
            get => selectedPairedDevice;
            set
            {
                SetProperty(ref selectedPairedDevice, value);
                if (selectedPairedDevice != null)
                {
                    selectedPairedDevice = null;
                }
            }
        }

        private BluetoothPairedModel actionDevice;
        public BluetoothPairedModel ActionDevice
        {
            get => actionDevice;
            set => SetProperty(ref actionDevice, value);
        }


        /// <summary>
        /// Derived from the list size as count * 60 + 10, for example 3 devices give 190 and an
        /// empty list gives 10.
        /// </summary>
        private int listHeight;
        public int ListHeight
        {
            get { return listHeight; }
            set
            {
                SetProperty(ref listHeight, value);
            }
        }


        private bool showPairedDeviceOptions;
        public bool ShowPairedDeviceOptions
        {
            get => showPairedDeviceOptions;
            set => SetProperty(ref showPairedDeviceOptions, value);
        }

        private bool showBluetoothOptions;
        public bool ShowBluetoothOptions
        {
            get => showBluetoothOptions;
            set => SetProperty(ref showBluetoothOptions, value);
        }

        private bool showNoPairedDevices;
        public bool ShowNoPairedDevices
        {
            get => showNoPairedDevices;
            set => SetProperty(ref showNoPairedDevices, value);
        }


        private bool nothingPaired;
        public bool NothingPaired
        {
            get => nothingPaired;
            set => SetProperty(ref nothingPaired, value);
        }


        public ICommand ManageBluetoothDevicesCommand { get; set; }
        public ICommand RefreshPairedDevicesCommand { get; set; }
        public ICommand ConnectToPairedCommand { get; set; }
        public ICommand ConnectToPairedToggleCommand { get; set; }
        public ICommand DisconnectPairedDeviceCommand { get; set; }
        public ICommand ForgetPairedDeviceCommand { get; set; }
        public ICommand ForgetAllPairedCommand { get; set; }
        public ICommand ShowPairedDeviceOptionsCommand { get; set; }
        public ICommand ShowBluetoothOptionsCommand { get; set; }
        public ICommand ExitCommand { get; set; }


        /// <summary>
        /// Sets empty defaults so bindings have non-null objects, wires each command to its
        /// handler, and hides every panel.
        /// </summary>
        public BluetoothViewModel()
        {
            SelectedPairedDevice = new BluetoothPairedModel();
            ActionDevice = new BluetoothPairedModel();
            BluetoothPairedDevices = new ObservableCollection<BluetoothPairedModel>();

            ManageBluetoothDevicesCommand = new Command(ManageBluetoothDevices);
            RefreshPairedDevicesCommand = new Command(GetPairedDevices);
            ConnectToPairedCommand = new Command<BluetoothPairedModel>(ConnectToPaired);
            ConnectToPairedToggleCommand = new Command<BluetoothPairedModel>(ConnectToPairedToggle);
            DisconnectPairedDeviceCommand = new Command(DisconnectPairedDevice);
            ForgetPairedDeviceCommand = new Command(ForgetPairedDevice);
            ForgetAllPairedCommand = new Command(ForgetAllPairedDevices);
            ShowPairedDeviceOptionsCommand = new Command<BluetoothPairedModel>(PairedDeviceOptions);
            ShowBluetoothOptionsCommand = new Command<string>(BluetoothOptions);
            ExitCommand = new Command(ExitBluetooth);

            //Update Pages
            ShowPairedDeviceOptions = false;
            ShowBluetoothOptions = false;
            NothingPaired = false;

            // These events are static, so each instance stays subscribed, and reachable from them,
            // until ExitCommand removes the handlers.
            BluetoothDevicesModel.DeviceConnectedEvent += BluetoothDevicesModel_DeviceConnectedEvent;
            BluetoothDevicesModel.DeviceDisconnectEvent += BluetoothDevicesModel_DeviceDisconnectEvent;
        }


        /// <summary>
        /// Init and Resume do the same thing; one of them has to run before any command, since the
        /// handlers call through Control.
        /// </summary>
        public void Init(Control control)
        {
            Control = control;
        }

        public void Resume(Control control)
        {
            Control = control;
        }


        #region Pairing Functions
        /// <summary>
        /// The pushed page gets this instance as its binding context, so it shares the device list,
        /// flags and commands with the current page.
        /// </summary>
        private async void ManageBluetoothDevices()
        {
            Page bluetoothPairedDevice = new Valbedor.Views.BLE.BluetoothPairedDevices();
            bluetoothPairedDevice.BindingContext = this;
            await App.Current.MainPage.Navigation.PushAsync(bluetoothPairedDevice);
        }

        /// <summary>
        /// Clears the visible list first so the page is empty while the request is awaited, then
        /// fills it from the model. NothingPaired is reset here and set again only when the new
        /// list is empty.
        /// </summary>
        public async void GetPairedDevices()
        {
            ShowBluetoothOptions = false;
            NothingPaired = false;

            IsBusy = true;
            BluetoothPairedDevices.Clear();
            List<BluetoothPairedModel> blePaired = await Control.BluetoothDevicesModel.GetPairedDevices();
            ListHeight = (blePaired.Count * 60) + 10;
            // A new collection is assigned rather than the old one refilled, so the property
            // setter raises a change and bindings switch to the new instance.
            BluetoothPairedDevices = new ObservableCollection<BluetoothPairedModel>(blePaired);
            if (BluetoothPairedDevices.Count == 0)
            {
                NothingPaired = true;
            }
            IsBusy = false;
        }

        /// <summary>
        /// A device that is already connected opens the options panel instead. Otherwise every
        /// connected device is disconnected first, so only one connection is attempted at a time.
        /// On success IsBusy stays true until DeviceConnectedEvent reports the same address.
        /// </summary>
        private async void ConnectToPaired(BluetoothPairedModel dev)
        {
            ActionDevice = dev;

            if (ActionDevice.IsConnected)
            {
                // PairedDeviceOptions toggles the panel, so tapping a connected device while the
                // panel is open closes it.
                PairedDeviceOptions(ActionDevice);
                return;
            }

            ActionDevice.IsBusy = true;

            // Disconnect other connected devices
            foreach (BluetoothPairedModel blePaired in BluetoothPairedDevices)
            {
                // A failed disconnect triggers a refresh but the loop goes on. The refresh is not
                // awaited and assigns a new collection, while the foreach keeps enumerating the
                // old instance.
                if (blePaired.IsConnected == true)
                {
                    bool success = await Control.BluetoothDevicesModel.DisconnectPariedDevice(blePaired.Address);
                    if (!success)
                    {
                        RefreshPairedList();
                    }
                }
            }

            await Task.Delay(500);

            bool result = await Control.BluetoothDevicesModel.ConnectPariedDevice(ActionDevice.Address);

            if (!result)
            {
                ActionDevice.IsBusy = false;
                // The alert is posted to the main thread; the refresh below runs without waiting
                // for it to be dismissed.
                Device.BeginInvokeOnMainThread(async () =>
                await App.Current.MainPage.DisplayAlert("Connection Unsuccessful", $"Failed to Connect Device", "OK")
                );
                RefreshPairedList();
                return;
            }
        }

        /// <summary>
        /// For a connected device this switches the audio input to "BT" through ControlModel rather
        /// than opening options. For any other device it follows the same disconnect-then-connect
        /// path as ConnectToPaired, with a 750 ms pause.
        /// </summary>
        private async void ConnectToPairedToggle(BluetoothPairedModel dev)
        {
            ActionDevice = dev;

            if (ActionDevice.IsConnected)
            {
                ActionDevice.IsBusy = true;
                bool response = await Control.ControlModel.SelectAudioInputCommand("BT");
                if (!response)
                {
                    RefreshPairedList();
                }
                ActionDevice.IsBusy = false;
                
                return;
            }

            // Disconnect other connected devices
            foreach (BluetoothPairedModel blePaired in BluetoothPairedDevices)
            {
                if (blePaired.IsConnected == true)
                {
                    bool success = await Control.BluetoothDevicesModel.DisconnectPariedDevice(blePaired.Address);
                    if (!success)
                    {
                        RefreshPairedList();
                    }
                }
            }
            // Set only after the disconnect loop, so the device shows as busy only during the
            // pause and the connect request.
            ActionDevice.IsBusy = true;
            await Task.Delay(750);

            bool result = await Control.BluetoothDevicesModel.ConnectPariedDevice(ActionDevice.Address);

            if (!result)
            {
                RefreshPairedList();

                Device.BeginInvokeOnMainThread(async () =>
                await App.Current.MainPage.DisplayAlert("Connection Unsuccessful", $"Failed to Connect Device", "OK"));
            } 

            // Unlike ConnectToPaired, the busy flag is cleared here whether or not the connect
            // succeeded.
            ActionDevice.IsBusy = false;
        }

        /// <summary>
        /// ActionDevice is replaced only when the panel opens. Closing it keeps the earlier device,
        /// which Disconnect and Forget then act on.
        /// </summary>
        private void PairedDeviceOptions(BluetoothPairedModel dev)
        {
            ShowPairedDeviceOptions = !ShowPairedDeviceOptions;
            if (ShowPairedDeviceOptions)
            {
                ActionDevice = dev;
            }
        }

        /// <summary>
        /// On success IsBusy stays true until DeviceDisconnectEvent reports this address. Only a
        /// failed request clears it here and reloads the list.
        /// </summary>
        private async void DisconnectPairedDevice()
        {
            ActionDevice.IsBusy = true;
            ShowPairedDeviceOptions = false;
            bool response = await Control.BluetoothDevicesModel.DisconnectPariedDevice(ActionDevice.Address);
            if (!response)
            {
                ActionDevice.IsBusy = false;
                RefreshPairedList();
            }
        }

        /// <summary>
        /// After a successful forget it waits three seconds and reloads; the reload replaces the
        /// device objects, so the busy flag on the old object is not cleared. A failed request
        /// clears the flag and reloads.
        /// </summary>
        private async void ForgetPairedDevice()
        {
            ActionDevice.IsBusy = true;
            ShowPairedDeviceOptions = false;
            bool response = await Control.BluetoothDevicesModel.ForgetPairedDevice(ActionDevice.Address);
            if (response)
            {
                await Task.Delay(3000);
                RefreshPairedList();
                return;
            }
            ActionDevice.IsBusy = false;
            RefreshPairedList();
        }

        /// <summary>
        /// Forgets devices one after another, waiting one second after each success. Page-level
        /// IsBusy is set only when at least one device is processed, and the reload at the end is
        /// not awaited.
        /// </summary>
        private async void ForgetAllPairedDevices()
        {
            foreach (BluetoothPairedModel blePaired in BluetoothPairedDevices)
            {
                if (blePaired.FriendlyName != HardwareDeviceName)
                {
                    IsBusy = true;
                    bool response = await Control.BluetoothDevicesModel.ForgetPairedDevice(blePaired.Address);
                    if (response)
                    {
                        await Task.Delay(1000);
                    }
                }
            }
            IsBusy = false;
            RefreshPairedList();
            ShowBluetoothOptions = false;
        }

        /// <summary>
        /// Same reload as the end of GetPairedDevices, but it does not touch IsBusy and never
        /// resets NothingPaired to false. Once that flag is true, it stays true until
        /// GetPairedDevices runs.
        /// </summary>
        private async void RefreshPairedList()
        {
            List<BluetoothPairedModel> blePaired = await Control.BluetoothDevicesModel.GetPairedDevices();
            ListHeight = (blePaired.Count * 60) + 10;
            BluetoothPairedDevices = new ObservableCollection<BluetoothPairedModel>(blePaired);
            if (BluetoothPairedDevices.Count == 0)
            {
                NothingPaired = true;
            }
        }

        private void BluetoothDevicesModel_DeviceConnectedEvent(object sender, BluetoothPairedModel e)
        {
            foreach (BluetoothPairedModel blePaired in BluetoothPairedDevices)
            {
                // An event with a null or empty address is treated as a failed connection. The
                // alert and the reload are posted to the main thread, and the handler returns
                // without updating any row.
                if (string.IsNullOrEmpty(e.Address))
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await App.Current.MainPage.DisplayAlert("Connection Unsuccessful",
                    $"Make sure the device is turned on and in range.",
                    "OK");
                        RefreshPairedList();
                    });

                    


                    return;
                }

                // Rows are matched by address; the matching row takes the reported connection
                // state and is no longer busy.
                if (blePaired.Address == e.Address)
                {
                    blePaired.IsBusy = false;
                    blePaired.IsConnected = e.IsConnected;
                }
            }
        }

        /// <summary>
        /// Marks every row whose address equals the reported one as disconnected and not busy; an
        /// unknown address changes nothing.
        /// </summary>
        private void BluetoothDevicesModel_DeviceDisconnectEvent(object sender, string e)
        {
            foreach (BluetoothPairedModel blePaired in BluetoothPairedDevices)
            {
                if (blePaired.Address == e)
                {
                    blePaired.IsBusy = false;
                    blePaired.IsConnected = false;
                }
            }
        }
        #endregion

        #region Misc functions

        /// <summary>
        /// The string passed by the command is not read; each call flips the panel.
        /// </summary>
        private void BluetoothOptions(string value)
        {
            ShowBluetoothOptions = !ShowBluetoothOptions;
        }

        /// <summary>
        /// Removing the static event handlers before the pop stops this instance from handling
        /// device events after its page closes.
        /// </summary>
        private async void ExitBluetooth()
        {
            BluetoothDevicesModel.DeviceConnectedEvent -= BluetoothDevicesModel_DeviceConnectedEvent;
            BluetoothDevicesModel.DeviceDisconnectEvent -= BluetoothDevicesModel_DeviceDisconnectEvent;

            await App.Current.MainPage.Navigation.PopAsync();
        }
        #endregion
    }
}
