/*
 * A one-shot delay that runs a callback once after a set timespan using the Xamarin.Forms timer,
 * and that can be cancelled or re-armed.
 */
using System;
using System.Threading;
using Xamarin.Forms;

namespace Valbedor.Utils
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
            // The source is captured now, so a later Stop, which swaps in a new source, cancels
            // exactly the run scheduled here.
            CancellationTokenSource cts = this.cancellation; // safe copy
            Device.StartTimer(this.timespan, () =>
            {
                if (cts.IsCancellationRequested) return false;
                this.callback.Invoke();
                return false; // or true for periodic behavior
            });
        }

        public void Stop()
        {
            // Cancels the old source and leaves a fresh, uncancelled one for the next Start.
            Interlocked.Exchange(ref this.cancellation, new CancellationTokenSource()).Cancel();
        }

        public void Restart()
        {
            Stop();
            Start();
        }
    }
}
