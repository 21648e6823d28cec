using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace Eldelin
{
    /// <summary>
    /// One background thread that runs one-shot timers in due order. A timer fires once; callers
    /// that want a period add a new timer from the callback.
    /// </summary>
    public class SocketManager
    {
        public class TimerHandle
        {
            internal DateTime Due;
            internal Thunk Callback;
        }

        static readonly SocketManager _instance = new SocketManager();
        public static SocketManager Instance { get { return _instance; } }

        readonly List<TimerHandle> _timers = new List<TimerHandle>();

        SocketManager()
        {
            new Thread(_Run) { IsBackground = true, Name = "SocketManager" }.Start();
        }

        public TimerHandle AddTimer(int ms, Thunk cb)
        {
            var h = new TimerHandle() { Due = DateTime.UtcNow.AddMilliseconds(ms), Callback = cb };
            lock (_timers)
            {
                _timers.Add(h);
                Monitor.Pulse(_timers);
            }
            return h;
        }

        public void Remove(TimerHandle h)
        {
            lock (_timers)
            {
                _timers.Remove(h);
            }
        }

        /// <summary>
        /// Ends both directions of the socket and closes it; errors of a dead socket are ignored.
        /// </summary>
        public void Shutdown(Socket s)
        {
            try { s.Shutdown(SocketShutdown.Both); }
            catch { }
            s.Close();
        }

        void _Run()
        {
            while (true)
            {
                TimerHandle next = null;
                lock (_timers)
                {
                    foreach (var t in _timers)
                        if (next == null || t.Due < next.Due)
                            next = t;
                    int wait = next == null ? Timeout.Infinite : (int)Math.Max(0, (next.Due - DateTime.UtcNow).TotalMilliseconds);
                    if (wait != 0)
                    {
                        Monitor.Wait(_timers, wait);
                        continue;
                    }
                    _timers.Remove(next);
                }
                try { next.Callback(); }
                catch (Exception ex) { Debug.WriteError("SocketManager: timer callback failed: " + ex); }
            }
        }
    }
}
