/*
 * Hands work items between threads through one list that also serves as the lock. Every method
 * locks the list, producers add at the front or the end and pulse one waiter, and consumers always
 * take from the front. A consumer either blocks until an item is present or waits once up to a
 * time limit. The Unique variants first remove one equal item, so an item already queued moves to
 * its new place rather than appearing twice.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Eldelin {
    /// <summary>
    /// Thread-safe list of work items, used as a stack through Push/Pop or as a queue through
    /// Enqueue/Dequeue; Pop and Dequeue both take items from index 0.
    /// </summary>
    public class WorkList<T> {
        /// <summary>
        /// Serves as both the storage and the monitor object. Every access locks it, and it is
        /// never exposed.
        /// </summary>
        List<T> _q = new List<T>();
        public WorkList() {
        }

        public void Clear() {
            lock (_q) {
                _q.Clear();
            }
        }

        public void Remove(T data) {
            lock (_q) {
                _q.Remove(data);
            }
        }

        /// <summary>
        /// Pulse wakes one thread waiting in Pop or Dequeue. Since both take from index 0, either
        /// kind of waiter can receive this item.
        /// </summary>
        public void Push(T data) {
            lock (_q) {
                _q.Insert(0, data);
                Monitor.Pulse(_q);
            }
        }

        /// <summary>
        /// List.Remove drops only the first equal item. If duplicates were already added through
        /// Push or Enqueue, one copy can remain.
        /// </summary>
        public void PushUnique(T data) {
            lock (_q) {
                _q.Remove(data);
                _q.Insert(0, data);
                Monitor.Pulse(_q);
            }
        }

        /// <summary>
        /// Blocks without limit. After each wake-up the count is checked again, because another
        /// thread may have taken the item before this one reacquired the lock.
        /// </summary>
        public void Pop(out T ret) {
            lock (_q) {
                if (_q.Count==0) {
                    while(true) {
                        Monitor.Wait(_q);
                        if (_q.Count!=0) break;
                    }
                }
                ret = _q[0];
                _q.RemoveAt(0);
            }
        }

        /// <summary>
        /// Waits at most once. If a pulse arrives but another thread takes the item first, it
        /// returns false at once instead of waiting out the remaining time. With an empty list and
        /// no producer, it returns false after about towait, with ret set to default(T).
        /// </summary>
        public bool Pop(out T ret, TimeSpan towait) {
            ret = default(T);
            bool waitok = false;
            lock (_q) {
                if (_q.Count!=0) {
                    waitok = true;
                } else if (Monitor.Wait(_q, towait)) {
                    waitok = _q.Count!=0;
                }

                if (waitok) {
                    ret = _q[0];
                    _q.RemoveAt(0);
                }
            }
            return waitok;
        }

        public void Enqueue(T data) {
            lock (_q) {
                // Enqueue adds at the end and Dequeue takes from the front, so Enqueue with
                // Dequeue gives first in, first out; items from Push reach Dequeue first.
                _q.Add(data);
                Monitor.Pulse(_q);
            }
        }

        /// <summary>
        /// Moves an existing equal item to the end instead of adding a second copy.
        /// </summary>
        public void EnqueueUnique(T data) {
            lock (_q) {
                _q.Remove(data);
                _q.Add(data);
                Monitor.Pulse(_q);
            }
        }

        /// <summary>
        /// Behaves exactly like the blocking Pop; the two differ only in name.
        /// </summary>
        public void Dequeue(out T ret) {
            lock (_q) {
                if (_q.Count==0) {
                    while(true) {
                        Monitor.Wait(_q);
                        if (_q.Count!=0) break;
                    }
                }
                ret = _q[0];
                _q.RemoveAt(0);
            }
        }

        /// <summary>
        /// Same single-wait timing as the timed Pop, returning false with default(T) on timeout.
        /// </summary>
        public bool Dequeue(out T ret, TimeSpan towait) {
            ret = default(T);
            bool waitok = false;
            lock (_q) {
                if (_q.Count!=0) {
                    waitok = true;
                } else if (Monitor.Wait(_q, towait)) {
                    waitok = _q.Count!=0;
                }

                if (waitok) {
                    ret = _q[0];
                    _q.RemoveAt(0);
                }
            }
            return waitok;
        }
    }
}
