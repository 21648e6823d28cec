/*
 * Keeps a 45-second liveness check for one Base. Each parsed message calls ResetPing, which starts
 * or restarts a 45-second timer. When that timer fires, SendPing clears isAlive, sends "#PNG" and
 * starts a 3-second check; a "*PNG" reply sets isAlive through PNG_Response. A missing reply, a
 * Disconnected state or a "!ARV" message stops the timers and raises the static PingTimeOutEvent
 * with the client.
 */
using System;
using ControlTCP.Utils;
using MvvmHelpers;
using Xamarin.Forms;

namespace ControlTCP.Models
{
    public class ConnectionStatus : BaseViewModel
    {
        private bool isAlive;
        private AppTimer pingTimer;
        private AppTimer checkPingTimer;
        private Base client;

        /// <summary>
        /// Static and shared by every instance; sender and argument are both the affected Base.
        /// </summary>
        public static event EventHandler<Base> PingTimeOutEvent;
        public static void PingTimeOutMessageEvent(Base value) => PingTimeOutEvent?.Invoke(value, value);
        
        public ConnectionStatus(Base client)
        {
            this.client = client;
            this.client.StateChanged += SocketClient_StateChanged;
        }
        
        //Ping
        public void PNG_Send()
        {
            // Answers a "#PNG" received from the device, which Parser routes here, with a "#PNG"
            // of its own.
            var command = "#PNG";
            client.SendCommand(command);
        }
        public void PNG_Response()
        {
            isAlive = true;
        }
        public void ResetPing()
        {
            if (pingTimer == null)
            {
                pingTimer = new AppTimer(TimeSpan.FromSeconds(45), SendPing);
                pingTimer.Start();
            }
            else
            {
                pingTimer.Restart();
            }
        }
        private void SendPing()
        {            
            try
            {
                // Cleared before the ping is sent so that only a reply to this ping counts.
                isAlive = false;
                var command = "#PNG";
                client.SendCommand(command);
                if (checkPingTimer == null)
                {
                    checkPingTimer = new AppTimer(TimeSpan.FromSeconds(3), checkPing);
                    checkPingTimer.Start();
                }
                else
                {
                    checkPingTimer.Restart();
                }
            }
            catch (Exception)
            {
                client.Disconnect();
                PingTimeOutMessageEvent(client);
                StopPing();
            }
            
        }
        private void checkPing()
        {
            if (checkPingTimer != null)
            {
                checkPingTimer.Stop();
                checkPingTimer = null;
            }
            // No "*PNG" arrived within 3 seconds of the ping, so the connection is treated as
            // lost.
            if (!isAlive)
            {
                PingTimeOutMessageEvent(client);
                client.Disconnect();
                StopPing();
            }
        }

        /// <summary>
        /// Any switch to Disconnected stops the timers and raises PingTimeOutEvent.
        /// </summary>
        protected void SocketClient_StateChanged(object sender, TCPState state)
        {
            if (state == TCPState.Disconnected)
            {
                StopPing();
                PingTimeOutMessageEvent(client);
            }
        }

        public void ARV_Response()
        {
            PingTimeOutMessageEvent(client);
            // Disconnects on the main thread and unsubscribes, so later state changes of this
            // client no longer reach this handler.
            Device.BeginInvokeOnMainThread(async () => 
            {
                client.Disconnect();
                StopPing();
                client.StateChanged -= SocketClient_StateChanged;
            });
        }

        /// <summary>
        /// Timers that are already null are skipped, so repeated calls do nothing extra.
        /// </summary>
        public void StopPing()
        {
            if (checkPingTimer != null)
            {
                checkPingTimer.Stop();
                checkPingTimer = null;
            }
            if (pingTimer != null)
            {
                pingTimer.Stop();
                pingTimer = null;    
            }
            
        }
    }
}
