/*
 * Shows the web page at a given address and returns to the root page when the ping for that
 * address times out. The page subscribes to the ping-timeout event when constructed, unsubscribes
 * when it disappears, and shows a loading indicator while the web view navigates.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ControlTCP;
using ControlTCP.Models;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Essentials;

namespace Valbedor.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ControlWebView : ContentPage
    {
        private string URL;
        public ControlWebView(string URL)
        {
            InitializeComponent();
            this.URL = URL;
            // The address is prefixed with http, so it must be a bare host or host:port.
            webView.Source = "http://" + URL;
            ConnectionStatus.PingTimeOutEvent += ConnectionStatus_PingTimeOutEvent;
        }

        void ConnectionStatus_PingTimeOutEvent(object sender, Base client)
        {
            // Timeouts for other clients are ignored.
            if (client.ip == URL)
            {
                // Navigation is marshalled onto the main thread, since the event may be raised on
                // another thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    Application.Current.MainPage.Navigation.PopToRootAsync();
                });

            }
        }

        protected override void OnDisappearing()
        {
            // Detaching here stops a page that has left the screen from popping the navigation
            // stack later.
            ConnectionStatus.PingTimeOutEvent -= ConnectionStatus_PingTimeOutEvent;
        }

        private void webviewNavigating(object sender, WebNavigatingEventArgs e)
        {
            loading.IsVisible = true;
        }

        private void webviewNavigated(object sender, WebNavigatedEventArgs e)
        {
            loading.IsVisible = false;
        }
    }
}
