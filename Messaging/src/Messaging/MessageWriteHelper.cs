/*
 * Writes messages through an IMessageEncoder, either on the caller's thread or from a background
 * thread fed by a MessagingWorkQueue. Start creates that thread unless syncwrites is set. While _t
 * is null, before Start or after Stop, WriteRequest and WriteResponse encode at once. The thread
 * waits on the queue for at most the given span each time so it can notice _stop. It reports
 * socket, I/O, disposal and unsupported-operation errors through Failure and keeps going; on any
 * other exception it logs, reports and exits.
 */
using System;
using System.Threading;
using System.IO;
using System.Net.Sockets;

namespace Messaging {
	public class MessageWriteHelper: IDisposable {

		private struct _Message {
			public bool IsRequest;
			public IMessage Message;
			public bool IsFinal;
			public int RequestId;
		}

		public event MessageWriteFailure Failure;

		private object _lock = new object();
		private Thread _t;
		private MessagingWorkQueue<_Message> _q = new MessagingWorkQueue<_Message>();
		private bool _stop;
		private TimeSpan? _span;
		private IMessageEncoder _enc;
		private bool _syncwrites;

		public MessageWriteHelper(IMessageEncoder enc, bool syncwrites, TimeSpan towait) {
			_span = towait;
			_syncwrites = syncwrites;
			_enc = enc;
		}

		public void WriteRequest(IMessage m, int requestId) {
			if(_t == null) {
				_enc.EncodeRequest(m, requestId);
			} else {
				_q.Enqueue(new _Message {IsRequest = true, RequestId = requestId, Message = m});
			}
		}

		public void WriteResponse(IMessage m, bool isFinal, int requestId) {
			if(_t == null) {
				_enc.EncodeResponse(m, isFinal, requestId);
			} else {
				_q.Enqueue(new _Message {IsRequest = false, IsFinal = isFinal, RequestId = requestId, Message = m});
			}
		}

		public void Start() {
			lock(_lock) {
				if(_syncwrites) return;
				if(_t != null) throw new InvalidOperationException();
				// Stack size of 262144 bytes (256 KB). A background thread does not keep the
				// process alive.
				_t = new Thread(_Go, 262144);
				_t.IsBackground = true;
				_t.Start();
			}
		}

		private void _Go() {
			_Message m = new _Message();
			_stop = false;
			while(!_stop) {
				bool have = true;
				if(_span == null) {
					_q.Dequeue(out m);
				} else if(!_q.Dequeue(out m, _span.Value)) {
					have = false;
				}
				if(have) {
					try {
						if(m.IsRequest) {
							_enc.EncodeRequest(m.Message, m.RequestId);
						} else {
							_enc.EncodeResponse(m.Message, m.IsFinal, m.RequestId);
						}
					} catch(SocketException e) {
						if(Failure != null) Failure(e);
					} catch(IOException e) {
						if(Failure != null) Failure(e);
					} catch(ObjectDisposedException e) {
						if(Failure != null) Failure(e);
					} catch(NotSupportedException e) {
						if(Failure != null) Failure(e);
					} catch(Exception e) {
						try {
							// The inner catch keeps a failure while formatting the log text from
							// hiding the original error reported below.
							MessagingDebug.WriteWarning("Message: --------------------------\n"+StringMessageWriter.MessageToStringForLog(m.Message)+"\n-----------------------------------------------");
						} catch {

						}
						MessagingDebug.WriteWarning("Error Writing message to socket: "+e);
						if(Failure != null) Failure(e);
						break;
					}
				}
			}
		}

		public void Stop() {
			Stop(false);
		}

		/// <summary>
		/// In threaded mode, clearing _t sends later writes straight to the encoder. Messages still
		/// queued when the thread sees _stop are not written. Join runs only when wait is set and a
		/// thread existed.
		/// </summary>
		public void Stop(bool wait) {
			Thread t = null;
			lock(_lock) {
				_stop = true;
				if(!_syncwrites) {
					t = _t;
					_t = null;
				}
			}
			if(wait && _span != null && t != null) {
				t.Join();
			}
		}

		public void Dispose() {
			Stop(false);
		}
	}
}
