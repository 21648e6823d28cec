/*
 * Runs one background thread that both dispatches posted and sent callbacks and hands queued typed
 * requests to the ProcessRequest event, all through one FIFO work queue. An entry holds either a
 * callback or, when its callback is null, a request from QueueRequest, so requests and callbacks
 * are handled in arrival order. Start launches the thread, which installs its own synchronization
 * context. Stop sets a flag, releases blocked senders and posts an empty callback to wake the
 * loop. Join waits up to one second for the loop to end.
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
	// Does not start the thread on construction.  Call Start when you want events delivered
	public class WorkQueueThread<T> : ISendPost
	{
		Thread _t;
		SynchronizationContext _mycx; 
		bool _shutdown;
		WorkQueue<SendOrPostWrapper<T>> _q = new WorkQueue<SendOrPostWrapper<T>>();
		ManualResetEvent _ended = new ManualResetEvent(false);
		object _lock = new object();
		List<ManualResetEvent> _pendingsends = new List<ManualResetEvent>();
		public delegate void ProcessRequestCallback(T queuedrequest);
		/// <summary>
		/// Handlers run on the worker thread. A request that is dispatched while no handler is
		/// attached is dropped.
		/// </summary>
		public event ProcessRequestCallback ProcessRequest;

		/// <summary>
		/// Always used with S equal to T.
		/// </summary>
		struct SendOrPostWrapper<S>
		{
			public object State;
			public SendOrPostCallback Callback;
			public ManualResetEvent Event;

			public S Data;
		}
		
		public WorkQueueThread(string name)
		{
			_t = new Thread(this._Go,256 * 1024);
			_t.Name = name;
			_t.IsBackground = true;
		}
		
		public WorkQueueThread()
			: this("WorkQueueThread")
		{
		}

		public void QueueRequest(T queuedrequest)
		{
			// Callback and Event keep their null defaults, which marks the entry as a request.
			var b = new SendOrPostWrapper<T>();
			b.Data = queuedrequest;
			_q.Enqueue(b);		
		}
		
		public void Start()
		{
			_t.Start();
		}
		
		public SynchronizationContext SynchronizationContext
		{
			get
			{
				return _mycx;
			}
		}
		
		void _Go()
		{
			_mycx = new ISendPostSynchronizationContext(this);
			SynchronizationContext.SetSynchronizationContext(_mycx);
			while(!_shutdown)
			{
				SendOrPostWrapper<T> ret;
				_q.Dequeue(out ret);		
				if( _shutdown )
					break;
				_Dispatch(ref ret);
			}
			_ended.Set();
		}
		
		SendOrPostWrapper<T> _Dispatch(ref SendOrPostWrapper<T> ret)
		{
			try
			{
				// A non-null callback takes priority, and only entries without one reach
				// ProcessRequest.
				if(ret.Callback != null)
				{
					try
					{
						ret.Callback(ret.State);
					}
					finally
					{
						// Set even when the callback throws, so Send cannot stay blocked.
						if(ret.Event != null)
							ret.Event.Set();	
					}
				}
				else if(ProcessRequest != null)
					ProcessRequest(ret.Data);
			}
			catch(Exception e)
			{
				if(e is TargetInvocationException && e.InnerException != null)
					e = e.InnerException;

				// An exception from a callback or a handler is logged, and the loop goes on.
				Debug.WriteError(e.ToString());
			}
			// Returns the entry, which the callers here ignore.
			return ret;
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

			// Wakes the blocked dequeue so the loop sees the flag and exits.
			Post(delegate(object dummy){}, null);
		}
		
		public void Join()
		{
			// Waits at most 1000 ms and ignores whether the thread ended.
			_ended.WaitOne(1000, false);
		}
		
		public void Post(SendOrPostCallback d, object state)
		{
			if (d == null)
				throw new System.ArgumentNullException("d");

			SendOrPostWrapper<T> ret = new SendOrPostWrapper<T>();
			ret.Callback = d;
			ret.State = state;
			_q.Enqueue(ret);		
		}
		
		public void Send(SendOrPostCallback d, object state)
		{
			if (d == null)
				throw new System.ArgumentNullException("d");

			SendOrPostWrapper<T> ret = new SendOrPostWrapper<T>();
			ret.Event = new ManualResetEvent(false);
			ret.Callback = d;
			ret.State = state;
			
			lock(_lock)
			{
				if(_shutdown)
					return;
				// Added under the same lock as Stop, so this event is either released by Stop or
				// never waited on.
				_pendingsends.Add(ret.Event);
			}
			// On the worker thread the callback runs inline, since a blocked worker could not
			// dispatch it.
			if (Thread.CurrentThread == _t)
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
