/*
 * Ties the page to its ControlViewModel, taking it from BindingContext when the page appears and
 * detaching and unloading it when the page disappears. On tablets it rescales the circular
 * progress control by orientation. Each time the view model's top menu becomes visible, a new
 * BluetoothViewModel replaces the shared one, is bound to the device list and is asked for paired
 * devices.
 */
using Valbedor.ViewModels;
using Valbedor.ViewModels.ControlBLE;
using ControlViewModel = Valbedor.ViewModels.ControlBLE.ControlViewModel;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views.BLE
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Control : ContentPage
    {
        /// <summary>
        /// The last allocated size is kept so that the scale is only reset when the width or height
        /// actually changes.
        /// </summary>
        private double width;

        private double height;

        private ControlViewModel vm;

        public Control()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            // The cast throws if BindingContext is set to any other type.
            vm = (ControlViewModel)BindingContext;
            vm.PropertyChanged += Vm_PropertyChanged;
        }

        protected async override void OnDisappearing()
        {
            base.OnDisappearing();

            vm.PropertyChanged -= Vm_PropertyChanged;

            await vm.UnloadAsync();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Phones keep the default scale.
            if (Device.Idiom != TargetIdiom.Tablet)
                return;

            if (this.width != width || this.height != height)
            {
                this.width = width;
                this.height = height;

                // For example, 1024x768 (landscape) gives a scale of 1, and 768x1024 (portrait)
                // gives 0.87.
                if (width > height)
                    circleProgress.Scale = 1;
                else
                    circleProgress.Scale = 0.87;
            }
        }

        private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // This runs only when the menu turns visible, not when it is hidden.
            if (e.PropertyName == nameof(ControlViewModel.TopMenu_IsVisible) && vm.TopMenu_IsVisible)
            {
                // Create new BluetoothViewModel if user enters and leaves 'BLE Menu' state more than once per isntance
                ControlManagerViewModel.Instance.BLE_BluetoothViewModel = new BluetoothViewModel();

                BluetoothViewModel bluetoothViewModel = ControlManagerViewModel.Instance.BLE_BluetoothViewModel;

                // Set the BindingContext for Bluetooth DeviceList
                controlTopMenu.BluetoothDeviceList.BindingContext = bluetoothViewModel;

                bluetoothViewModel.Init(vm.Control);
                bluetoothViewModel.GetPairedDevices();
            }
        }
    }
}
