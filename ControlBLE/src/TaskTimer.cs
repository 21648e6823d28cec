/*
 * A one-shot, cancellable delayed callback built on Device.StartTimer. Start schedules a single
 * invocation after the timespan, and Stop cancels every pending invocation by swapping in a fresh
 * CancellationTokenSource. Constructing an instance schedules nothing, and Restart is Stop
 * followed by Start.
 */
using System;
using System.Threading;
using Xamarin.Forms;

namespace ControlBLE
{
    public class TaskTimer
    {
        readonly TimeSpan timespan;
        readonly Action callback;
        CancellationTokenSource cancellation;

        public TaskTimer(TimeSpan timespan, Action callback)
        {
            this.timespan = timespan;
            this.callback = callback;
            this.cancellation = new CancellationTokenSource();
        }

        public void Start()
        {
            // Each scheduled tick keeps the source that was current at Start. After Stop replaces
            // the field, that tick sees its own cancelled source, while later Starts use the new
            // one.
            var cts = cancellation; // safe copy
            Device.StartTimer(timespan,
                () =>
                {
                    if (cts.IsCancellationRequested)
                        return false;
                    callback.Invoke();
                    // Returning false makes Device.StartTimer stop after this single tick.
                    return false;
                });
        }

        public void Stop()
        {
            // Exchange installs the new source and returns the old one in a single step, and the
            // old one is then cancelled.
            Interlocked.Exchange(ref cancellation, new CancellationTokenSource()).Cancel();
        }

        public void Restart()
        {
            Stop();
            Start();
        }
    }
}
