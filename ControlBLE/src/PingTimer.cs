/*
 * Keeps a 60-second idle countdown that Base.parse restarts on every received line. When it fires,
 * it sends "#PNG", and if no "*AOK" comes back, it disconnects and returns to the root page. A
 * Disconnected state stops the timer and raises the static PingTimeOutEvent.
 */
using System;
namespace ControlBLE
{
    public class PingTimer
    {
        private TaskTimer PNGTimer;
        Base client;

        public static event EventHandler<Base> PingTimeOutEvent;
        public static void PingTimeOutMessageEvent(Base value)
        {
            PingTimeOutEvent?.Invoke(value, value);
        }

        public PingTimer(Base client)
        {
            this.client = client;
        }
        /// <summary>
        /// The first call creates the timer and subscribes to state changes. Every call restarts
        /// the countdown.
        /// </summary>
        public void Init()
        {
            if (PNGTimer == null)
            {
                // SendPing runs once the countdown ends with no Restart in between.
                PNGTimer = new TaskTimer(TimeSpan.FromSeconds(60), SendPing);
                client.ConnectStateChanged += ConnectedDevice_StateChanged;
            }
            PNGTimer.Restart();
        }
        private async void SendPing()
        {
            var pingResult = await client.SendPNG();
            if (!pingResult)
            {
                SendFailed();
            }

        }

        private void CancelPing()
        {
            if (PNGTimer != null)
            {
                PNGTimer.Stop();
                // Clearing the field lets the next Init build a new timer and subscribe again.
                PNGTimer = null;
            }
        }
        /// <summary>
        /// Returns early when the link is already down. Otherwise Disconnect raises Disconnected,
        /// and ConnectedDevice_StateChanged then raises PingTimeOutEvent. Failures from Disconnect
        /// or navigation are swallowed.
        /// </summary>
        public async void SendFailed()
        {
            CancelPing();

            if (client.ConnectState == BleConnectState.Disconnected)
                return;

            try
            {
                await client.Disconnect();
                await Xamarin.Forms.Application.Current.MainPage.Navigation.PopToRootAsync();

            }
            catch (Exception)
            {
            }
        }


        void ConnectedDevice_StateChanged(object sender,BleConnectState e)
        {
            if (e == BleConnectState.Disconnected)
            {
                CancelPing();

                PingTimeOutMessageEvent(client);
                // Unsubscribing here keeps a later connection's events from reaching this timer.
                client.ConnectStateChanged -= ConnectedDevice_StateChanged;
            }
        }




    }
}
