/*
 * Code-behind for a paired-devices page: on appearing it pushes two option panels below the
 * screen, reads the BluetoothViewModel from BindingContext and plays a pairing animation if
 * nothing is paired. Between appearing and disappearing it watches NothingPaired, replaying the
 * animation when it turns true unless the finish handler has set isFinished.
 */
using Valbedor.ViewModels.ControlBLE;
using MvvmHelpers;
using System;
using System.ComponentModel;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views.BLE
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BluetoothPairedDevices
    {
        /// <summary>
        /// Never reset, so after the first finish the handler stops replaying for this page
        /// instance.
        /// </summary>
        bool isFinished;
        BluetoothViewModel vm;

        public BluetoothPairedDevices()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            // push options offscreen
            bluetoothPairedOptions.TranslationY = Height;
            bluetoothOptions.TranslationY = Height;

            // Get ViewModel
            vm = (BluetoothViewModel)BindingContext;

            // Nothing Found? Then Animate BT paring icon
            if (vm.NothingPaired)
            {
                animationBluetoothPair.Play();
            }
            vm.PropertyChanged += Vm_PropertyChanged;
        }

        protected override void OnDisappearing()
        {
            // The handler is added on each OnAppearing, so removing it here keeps handlers from
            // stacking across visits.
            vm.PropertyChanged -= Vm_PropertyChanged;
        }

        void Handle_OnFinish(object sender, EventArgs e)
        {
            // To Prevent looping animations
            isFinished = true;
        }

        void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "NothingPaired")
            {
                if (vm.NothingPaired)
                {
                    // Required so that it doesn't loop forever
                    if (isFinished) return;
                    animationBluetoothPair.Play();
                }
            }
        }
    }
}
