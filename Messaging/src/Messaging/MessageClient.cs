/*
 * Sends requests through a MessageWriteHelper and dispatches decoded responses to callbacks. A
 * request expecting a reply takes the next id from _responseId, and its callback is kept in
 * _pendingResponses under that id. DispatchMessages reads responses in a loop, looks up the
 * callback by the response's id, and removes the entry once a final response arrives. Responses
 * whose id has no entry go to UnhandledMessage. When SynchronizationContext is set, callbacks are
 * posted to it instead of running on the dispatching thread.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace Messaging {
	public delegate void MessageResponseCallback(IMessage m, bool isFinal);

	public delegate void MessageServerHandler(IMessage m, MessageResponseWriter resp);

	public class MessageClient: IDisposable {
		private bool _isdisposed;
		private IMessageDecoder _dec;
		private IMessageEncoder _enc;
		private object _lock = new object();
		/// <summary>
		/// Starts at 1 because 0 is what SendRequest(m) sends, and the FSE writer omits an id of 0.
		/// </summary>
		private int _responseId = 1;
		private Dictionary<int, MessageResponseCallback> _pendingResponses = new Dictionary<int, MessageResponseCallback>();
		private bool _stop;

		public MessageClient(IMessageDecoder dec, IMessageEncoder enc): this(dec, enc, false) {
		}

		private MessageWriteHelper _writethread;

		public event MessageWriteFailure WriteFailure;

		public event MessageResponseCallback UnhandledMessage;

		public MessageClient(IMessageDecoder dec, IMessageEncoder enc, bool syncwrites) {
			_dec = dec;
			_enc = enc;
			// The writer thread waits at most 200 ms per queue poll, so a stop is noticed within
			// about that time. With syncwrites, no thread is started and writes run on the caller.
			_writethread = new MessageWriteHelper(enc, syncwrites, new TimeSpan(0,0,0,0,200));
			_writethread.Failure += new MessageWriteFailure(_writethread_Failure);
			_writethread.Start();
		}

		private void _writethread_Failure(Exception e) {
			if(WriteFailure != null) WriteFailure(e);
		}

		private SynchronizationContext _cx;

		public SynchronizationContext SynchronizationContext {
			get { return _cx; }
			set { _cx = value; }
		}

		public void SendRequest(IMessage m) {
			m.Validate(m.MessageTypeName);
			// Locking on _enc keeps concurrent senders from entering the write helper together,
			// which in sync mode encodes on the caller's thread.
			lock(_enc){
				_writethread.WriteRequest(m, 0);
			}
			if(!MessageHelper.IsMuted(m)) {
				MessagingDebug.WriteTrace("SENT "+StringMessageWriter.MessageToStringForLog(m));
			}
		}

		public void SendRequest<T>(IMessage m, GenericCallback<T> cb) where T: class, IMessage {
			ResponseAdapter<T> adapter = new ResponseAdapter<T>();
			adapter.Callback = cb;
			SendRequest(m, new MessageResponseCallback(adapter.OnResponse));
		}

		public void SendRequest(IMessage m, MessageResponseCallback cb) {
			m.Validate(m.MessageTypeName);
			int id;
			// The callback is registered before the request is written, so a quick reply cannot
			// arrive before its id is known.
			lock(_lock) {
				id = _responseId++;
				_pendingResponses[id] = cb;
			}
			lock(_enc) {
				_writethread.WriteRequest(m, id);
			}
			if(!MessageHelper.IsMuted(m)) {
				MessagingDebug.WriteTrace("SENT "+StringMessageWriter.MessageToStringForLog(m));
			}
		}
	

		public void StopDispatchingMessages(bool wait) {
			_stop = true;
			_writethread.Stop(wait);
		}

		public void StopDispatchingMessages() {
			StopDispatchingMessages(false);
		}

		/// <summary>
		/// Blocks until the decoder returns null or StopDispatchingMessages is called. _stop is
		/// checked only between messages, so a stop waits for the current decode to return.
		/// </summary>
		public void DispatchMessages() {
			_stop = false;
			while(!_stop) {
				int id;
				IMessage m = _dec.DecodeResponse(out id, out bool isFinal);
				if(m == null) break;
				if(!MessageHelper.IsMuted(m)) {
					MessagingDebug.WriteTrace("GOT "+StringMessageWriter.MessageToStringForLog(m));
				}
				MessageResponseCallback cb;
				bool have;
				lock(_lock) {
					have = _pendingResponses.TryGetValue(id, out cb);
				}
				if(have) {
					if(_cx != null) {
						// m, isFinal and cb are declared inside the loop body, so each posted
						// delegate captures its own values even if it runs after the entry is
						// removed below.
						_cx.Post(delegate(object a) {
							cb(m, isFinal);
						}, null);
					} else cb(m, isFinal);
					if(isFinal) {
						lock(_lock) {
							_pendingResponses.Remove(id);	
						}
					}
				} else {
					if(_cx != null) {
						_cx.Post(delegate(object a) {
							if(UnhandledMessage != null) UnhandledMessage(m, true);
						}, null);
					} else if(UnhandledMessage != null) UnhandledMessage(m, true);
				}
			}
		}

		/// <summary>
		/// Waits until the final response arrives, so DispatchMessages must be running on another
		/// thread. Non-final responses are ignored, and the final one is returned.
		/// </summary>
		public IMessage SendSyncRequest(IMessage m) {
			AutoResetEvent are = new AutoResetEvent(false);
			IMessage ret = null;
			m.Validate("");
			SendRequest(m, delegate (IMessage mp, bool isFinal) {
				if(isFinal) {
					ret = mp;
					are.Set();
				}
			});
			are.WaitOne();
			return ret;
		}

		/// <summary>
		/// Runs at most once. It stops the write thread without waiting and sets the stop flag, but
		/// does not close the decoder or the encoder.
		/// </summary>
		public void Dispose() {
			lock(_lock) {
				if(_isdisposed) return;
				_isdisposed = true;
				StopDispatchingMessages();
			}
		}

		//changes message types on imessage objects
		private sealed class ResponseAdapter<T> where T: class, IMessage {
			public GenericCallback<T> Callback;

			/// <summary>
			/// The final flag is dropped, so the typed callback runs for every response. It
			/// receives null when the message is not a T.
			/// </summary>
			internal void OnResponse(IMessage mp, bool isfinal) {
				Callback(mp as T);
			}

		}


	
	}

}
