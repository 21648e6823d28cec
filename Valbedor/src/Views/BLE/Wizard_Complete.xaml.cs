/*
 * Responds to taps on accordion sections of a completion page by matching the tapped section's ID
 * and then waiting. The constructor subscribes the handler to AccordionSectionView.TappedEvent.
 * The handler uses AnimateView's delay before acting. For the Bluetooth section, it then starts a
 * Lottie pairing animation.
 */
using System;
using System.Threading.Tasks;
using Lottie.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views.BLE
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Wizard_Complete : ContentPage
    {

        public Wizard_Complete()
        {
            InitializeComponent();
            

            // The handler receives the tapped section's ID as a string and compares it with each
            // section's ID.
            AccordionSectionView.TappedEvent += AccordionSectionView_TappedEvent;

        }

        private async void AccordionSectionView_TappedEvent(object sender, String e)
        {
            // If its the Bluetooth playback section
            if (e == completeBluetoothDevice.ID)
            {
                // A non-null section waits 500 ms here plus 500 ms below, so the animation starts
                // about 1000 ms after the tap.
                await AnimateView(completeBluetoothDevice);
                await Task.Delay(500);

                //Play the animation
                Animation_BluetoothPair.Play();
            }

            // If its the networked playback section
            else if (e == completePlayAudio.ID)
            {
                await AnimateView(completePlayAudio);
                await Task.Delay(500);
            }


        }

        /// <summary>
        /// Returns at once for a null section and otherwise only waits 500 ms.
        /// </summary>
        async Task AnimateView(AccordionSectionView item)
        {
            if (item is null)
            {
                return;
            };

            // waiting
            await Task.Delay(500);
        }


        /// <summary>
        /// The empty body does nothing when the page leaves the screen.
        /// </summary>
        protected override async void OnDisappearing()
        {
        }

    }
}
