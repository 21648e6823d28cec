/*
 * One-shot delay built on Device.StartTimer. Start schedules the callback once after timespan, and
 * returning false stops any repeat. Stop swaps in a fresh CancellationTokenSource and cancels the
 * old one, so an already scheduled tick skips the callback. Restart chains the two.
 */
using System;
using System.Threading;
using Xamarin.Forms;

namespace ControlTCP.Utils
{
    public class AppTimer
    {
        private readonly TimeSpan timespan;
        private readonly Action callback;
        private CancellationTokenSource cancellation;

        public AppTimer(TimeSpan timespan, Action callback)
        {
            this.timespan = timespan;
            this.callback = callback;
            this.cancellation = new CancellationTokenSource();
        }

        public void Start()
        {
            // Captures the current source so that a later Stop cancels exactly this tick.
            var cts = this.cancellation; // safe copy
            Device.StartTimer(this.timespan,
                () =>
                {
                    if (cts.IsCancellationRequested) return false;
                    this.callback.Invoke();
                    return false; 
                });
        }

        public void Stop()
        {
            Interlocked.Exchange(ref this.cancellation, new CancellationTokenSource()).Cancel();
        }

        public void Restart()
        {
            Stop();
            Start();
        }
    }
}
