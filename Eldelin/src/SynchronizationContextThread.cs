/*
 * Runs posted and sent callbacks one at a time on a dedicated background thread that it creates
 * itself. Start launches the thread, which installs its own synchronization context and loops over
 * a blocking queue. Post enqueues and returns, and Send blocks on an event until the callback has
 * run. Stop sets a shutdown flag, releases blocked senders and posts an empty callback to wake the
 * loop. Join then waits a bounded time for the loop to end.
 */
using System;
using System.IO.Pipes;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Threading;
using System.Reflection;
using C5;
namespace Eldelin
{
	public class SynchronizationContextThread : ISendPost
	{
		struct SendOrPostWrapper
		{
			public object State;
			public SendOrPostCallback Callback;
			public ManualResetEvent Event;
		}

		Thread _t;
		SynchronizationContext _mycx; 
		bool _shutdown;
		WorkQueue<SendOrPostWrapper> _q = new WorkQueue<SendOrPostWrapper>();
		ManualResetEvent _ended = new ManualResetEvent(false);
		object _lock = new object();
		List<ManualResetEvent> _pendingsends = new List<ManualResetEvent>();
		
		public SynchronizationContextThread(string name)
		{
			// The thread gets a 262,144-byte stack. As a background thread, it does not keep the
			// process alive.
			_t = new Thread(this._Go, 256 * 1024);
			_t.Name = name;
			_t.IsBackground = true;
		}
		
		public SynchronizationContextThread()
			: this("SynchronizationContextThread")
		{
		}
		
		public void Start()
		{
			_t.Start();
		}
		
		public SynchronizationContext SynchronizationContext
		{
			get
			{
				// Null until the thread has reached _Go, so reading it right after Start may still
				// return null.
				return _mycx;
			}
		}
		
		void _Go()
		{
			_mycx = new ISendPostSynchronizationContext(this);
			SynchronizationContext.SetSynchronizationContext(_mycx);
			while(!_shutdown)
			{
				SendOrPostWrapper ret;
				_q.Dequeue(out ret);		
				if( _shutdown )
					break;
				_Dispatch(ref ret);
			}
			// Set once the loop has left through the shutdown path. Join waits on it.
			_ended.Set();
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
					if(ret.Event != null)
						ret.Event.Set();	
				}
			}
			catch(Exception e)
			{
				if(e is TargetInvocationException && e.InnerException != null)
					e = e.InnerException;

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

			Post(delegate(object dummy){}, null);
		}
		
		public void Join()
		{
			// Waits at most 1000 ms and ignores whether the thread actually ended within that
			// time.
			_ended.WaitOne(1000, false);
		}
		
		public void Post(SendOrPostCallback callback, object state)
		{
			if (callback == null)
				throw new System.ArgumentNullException("callback");

			SendOrPostWrapper ret;
			// A null event marks a post, so nothing is signalled after the callback runs.
			ret.Event = null;
			ret.Callback = callback;
			ret.State = state;
			_q.Enqueue(ret);		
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
				// After Stop, the callback is not run and the caller does not block.
				if(_shutdown)
					return;
				_pendingsends.Add(ret.Event);
			}
			// On the worker thread the callback runs inline, since the worker cannot dispatch while blocked.
			if (Thread.CurrentThread == _t)
				_Dispatch(ref ret);
			else
			{
				_q.Enqueue(ret);
				// Released either by the worker after the callback runs or by Stop.
				ret.Event.WaitOne();
			}

			lock(_lock)
				_pendingsends.Remove(ret.Event);		
		}
		
	}
}
