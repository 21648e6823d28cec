using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ControlBLE
{
    /// <summary>
    /// Runs callback once, on the UI timer, after timespan.
    /// </summary>
    public class SendTimer
    {
        private readonly TimeSpan timespan;
        private readonly Action callback;
        private Task task;
        private CancellationTokenSource cancellation;

        public SendTimer(TimeSpan timespan, Action callback)
        {
            this.timespan = timespan;
            this.callback = callback;
            this.cancellation = new CancellationTokenSource();
        }
        /// <summary>
        /// Keeps the timespan and task, with an empty callback and a fresh cancellation source. The task is
        /// already running by the time it is passed in.
        /// </summary>
        public SendTimer(TimeSpan timeSpan, Task task)
        {
            this.timespan = timeSpan;
            this.task = task;
            this.callback = () => { };
            this.cancellation = new CancellationTokenSource();
        }

        public void Start()
        {
            // Keeps the source that was current when Start ran. Stop replaces the field, so only
            // the tick for that source sees the cancel.
            CancellationTokenSource cts = this.cancellation; // safe copy
            Device.StartTimer(timespan, () =>
            {
                if (cts.IsCancellationRequested)
                    return false;
                // Returning false makes Device.StartTimer stop after a single run.
                this.callback.Invoke();
                return false; // or true for periodic behavior
            });
        }

        public void Stop()
        {
            // this will replace current cancellation and cancel it
            Interlocked.Exchange(ref this.cancellation, new CancellationTokenSource()).Cancel();
        }

        public void Restart()
        {
            Stop();
            Start();
        }
    }
}
