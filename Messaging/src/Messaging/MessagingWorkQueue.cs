/*
 * Thread-safe FIFO. Enqueue pulses one waiting reader. Dequeue either blocks until an item exists,
 * or with a timeout returns false if none arrived in time. Every member locks the inner queue,
 * which is also the Monitor wait object.
 */
using System;
using System.Collections.Generic;

namespace Messaging {

	//blocking queue. dequeue member blocks.	
	internal class MessagingWorkQueue<T> {
		private Queue<T> _q = new Queue<T>();

		public MessagingWorkQueue() {
		}

		public void Enqueue(T data) {
			lock(_q) {
				_q.Enqueue(data);
				System.Threading.Monitor.Pulse(_q);
			}
		}

		public int Count {
			get {
				lock(_q) {
					return _q.Count;
				}
			}
		}

		public void Dequeue(out T ret) {
			lock(_q) {
				if(_q.Count == 0) {
					// The loop continues while the queue is still empty after waking, for example
					// when another reader took the item first.
					do { } while(!System.Threading.Monitor.Wait(_q) || _q.Count == 0);
				}
				ret = _q.Dequeue();
			}
		}

		public bool Dequeue(out T ret, TimeSpan towait) {
			ret = default(T);
			lock(_q) {
				if(_q.Count != 0) {
					ret = _q.Dequeue();
					return true;
				} else if(towait > new TimeSpan(0) && System.Threading.Monitor.Wait(_q, towait) && _q.Count != 0) {
					ret = _q.Dequeue();
					return true;
				}
			}
			return false;
		}
	}
}
