/*
 * A thread-safe FIFO queue whose consumers block until an item arrives. Enqueue adds an item under
 * the queue's own lock and pulses one waiter. Dequeue waits on the monitor of that same lock. The
 * timed Dequeue returns false instead of waiting forever.
 */
using System;
using System.Collections.Generic;
using System.Threading;
namespace Eldelin
{
    public class WorkQueue<T>
    {
        Queue<T> _q = new Queue<T>();

        public WorkQueue()
        {
        }

        public void Enqueue(T data)
        {
            lock(_q)
            {
                _q.Enqueue(data);
                // One pulse wakes one waiter, which matches the one item just added.
                Monitor.Pulse(_q);
            }
        }

        public int Count
        {
            get
            {
                lock(_q)
                {
                    return _q.Count;
                }
            }
        }

        public void Dequeue(out T ret)
        {
            lock(_q)
            {
                // Count is checked again after each wake because another consumer may already have
                // taken the item.
                while(_q.Count==0)
                {
                    Monitor.Wait(_q);
                }

                ret = _q.Dequeue();
            }
        }

        public bool Dequeue(out T ret, TimeSpan towait)
        {
            ret = default(T);
            lock(_q)
            {
                if(_q.Count!=0)
                {
                    ret = _q.Dequeue();
                    return true;
                }
                else if(towait > new TimeSpan(0)  && Monitor.Wait(_q, towait) && _q.Count != 0)
                {
                    ret = _q.Dequeue();
                    return true;
                }
                return false;
            }
        }
    }
}
