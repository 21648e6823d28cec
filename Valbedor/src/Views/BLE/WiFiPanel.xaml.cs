/*
 * Opens a store page when the panel is tapped: the tap handler picks an address by operating
 * system and device form factor, keeps it in a field, then asks the platform to open it and
 * ignores any failure.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor.Views.BLE
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WiFiPanel : ContentView
    {
        #region Variables

        /// <summary>
        /// Holds the address picked by the tap handler and stays null until a platform and idiom
        /// pair matches.
        /// </summary>
        string URL;

        #endregion

        public WiFiPanel()
        {
            InitializeComponent();
        }

        void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    // Phones and tablets get separate listings, and any other idiom leaves URL
                    // unchanged.
                    switch (Device.Idiom)
                    {
                        case TargetIdiom.Phone:
                            URL = "https://itunes.apple.com/gb/app/mconnect-control/id635770190?mt=8";
                            break;
                        case TargetIdiom.Tablet:
                            URL = "https://itunes.apple.com/gb/app/mconnect-control-hd/id819072263?mt=8";
                            break;
                    }
                    break;
                case Device.Android:
                    switch (Device.Idiom)
                    {
                        case TargetIdiom.Phone:
                            URL = "https://play.google.com/store/apps/details?id=com.conversdigital.controlpaid";
                            break;
                        case TargetIdiom.Tablet:
                            URL = "https://play.google.com/store/apps/details?id=com.conversdigital.controlhd";
                            break;
                    }
                    break;
            }

            // If no case matched, URL is null and the Uri constructor throws, so the catch turns
            // that, like any failure to open, into a silent return.
            try
            {
                Device.OpenUri(new Uri(URL));
            }
            catch (Exception)
            {
                return;
            }
        }
    }
}
