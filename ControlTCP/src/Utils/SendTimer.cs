using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ControlTCP.Utils
{
    /// <summary>
    /// Same one-shot scheme as AppTimer, with an extra constructor that holds a Task.
    /// </summary>
    public class SendTimer
    {
        private readonly TimeSpan timespan;
        private readonly Action callback;
        private readonly Task task;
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
            // Captured token so that a later Stop cancels only this scheduled tick.
            var cts = this.cancellation; // safe copy
            Device.StartTimer(this.timespan,
                () =>
                {
                    if (cts.IsCancellationRequested) return false;
                    this.callback.Invoke();
                    return false; 
                });
        }

        /// <summary>
        /// Swaps in a fresh source atomically, so Start can schedule again after a Stop.
        /// </summary>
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
