/*
 * Runs a message loop on whichever thread calls Start, taking callbacks off a blocking queue and
 * running them one at a time until Stop. Post enqueues and returns at once. Send enqueues an entry
 * that carries an event and blocks until the loop has run the callback; on the loop thread it runs
 * the callback inline instead. For as long as the loop runs, it installs its own synchronization
 * context on that thread. Stop sets a shutdown flag, releases any blocked senders and posts an
 * empty callback so the blocking dequeue wakes up.
 */
using System;
using System.IO.Pipes;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Reflection;
using C5;
using System.Threading;

namespace Eldelin
{
	public class EventLoop : ISendPost
	{
		private struct SendOrPostWrapper
		{
			public object State;
			public SendOrPostCallback Callback;
			public ManualResetEvent Event;
		}
		
        private SynchronizationContext _mycx; 
        bool _shutdown;
        WorkQueue<SendOrPostWrapper> _q = new WorkQueue<SendOrPostWrapper>();
        object _lock = new object();
        /// <summary>
        /// Events of Send calls still in progress. Stop sets them all so that senders don't stay
        /// blocked when the loop quits before running their callbacks.
        /// </summary>
        List<ManualResetEvent> _pendingsends = new List<ManualResetEvent>();
        Thread _loopthread;
        
        public EventLoop()
        {
        }

        public void Start()
        {
            // The context is only created here, so the SynchronizationContext property returns
            // null until Start has been called.
            _mycx = new ISendPostSynchronizationContext(this);
            _loopthread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(_mycx);
            try
            {
                while(!_shutdown)
                {
                    SendOrPostWrapper ret;
                    _q.Dequeue(out ret);		
                    // The flag is checked again after the wait because the empty callback that
                    // Stop posts is what wakes the dequeue. That entry, and anything queued behind
                    // it, is dropped here.
                    if( _shutdown )
                        return;
                    _Dispatch(ref ret);
                }
            }
            finally
            {
                // Cleared in the finally block so the thread keeps no stale context and Send no
                // longer treats it as the loop thread.
                SynchronizationContext.SetSynchronizationContext(null);
                _loopthread = null;
            }
        }
        
        public SynchronizationContext SynchronizationContext
		{
			get
			{
				return _mycx;
			}
		}
        
        void _Dispatch(ref SendOrPostWrapper ret)
        {
            try
            {
                try
                {
                    ret.Callback(ret.State);
                }
                finally
                {
                    // The event is set even when the callback throws, so a blocked Send always
                    // returns.
                    if(ret.Event != null)
                        ret.Event.Set();    
                }
            }
            catch(Exception e)
            {
                // Unwraps an exception from a reflection-based call so the log shows the inner
                // cause.
                if(e is TargetInvocationException && e.InnerException != null)
                    e = e.InnerException;

                // The error is only logged, and the loop goes on to the next callback.
                Debug.WriteError(e.ToString());
            }
        }
        
        public void Stop()
        {
            lock(_lock)
            {
				if (_shutdown)
					return;

                _shutdown=true;
                foreach (ManualResetEvent e in _pendingsends)
                    e.Set();
            }

            // Posted outside the lock. It exists only to wake the blocked dequeue, whose shutdown
            // check then ends the loop.
            Post(delegate(object dummy){}, null);
        }
        
        public void Post(SendOrPostCallback callback, object state)
        {
            if (callback == null)
                throw new System.ArgumentNullException("callback");

            _q.Enqueue(new SendOrPostWrapper() {  Callback = callback, State = state });
        }
		
        public void Send(SendOrPostCallback callback, object state)
        {
            if (callback == null)
                throw new System.ArgumentNullException("callback");

            SendOrPostWrapper ret;
            ret.Event = new ManualResetEvent(false);
            ret.Callback = callback;
            ret.State = state;
            
            lock(_lock)
            {
                // After Stop, Send returns without running the callback.
                if(_shutdown)
                    return;
                // Registered under the same lock that Stop takes. Either Stop sees this event and
                // sets it, or Send sees the flag and returns.
                _pendingsends.Add(ret.Event);
            }
            // On the loop thread the callback runs inline, since the loop cannot dispatch while blocked.
            if (Thread.CurrentThread == _loopthread)
                _Dispatch(ref ret);
            else
            {
                _q.Enqueue(ret);
                ret.Event.WaitOne();
            }

            lock(_lock)
                _pendingsends.Remove(ret.Event);		
        }
	}
}
