using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Valbedor.Utils
{
    /// <summary>
    /// The same one-shot cancellable delay as AppTimer.
    /// </summary>
    public class SendTimer
    {
        private readonly TimeSpan timespan;
        private readonly Action callback;
        private CancellationTokenSource cancellation;
        private readonly Task task;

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
            timespan = timeSpan;
            this.task = task;
            this.callback = () => { };
            this.cancellation = new CancellationTokenSource();
        }
        public void Start()
        {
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
            // Exchanging before cancelling means a Start that follows captures the fresh,
            // uncancelled source.
            Interlocked.Exchange(ref this.cancellation, new CancellationTokenSource()).Cancel();
        }

        public void Restart()
        {
            Stop();
            Start();
        }
    }
}
