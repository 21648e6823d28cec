/*
 * A thread-safe LIFO stack whose consumers block until an item is pushed. Push adds under the
 * stack's own lock and pulses one waiter. Pop waits on that monitor and takes the most recently
 * pushed item. The timed Pop returns false on timeout.
 */
using System;
using System.Collections.Generic;
using System.Threading;
namespace Eldelin
{
    public class WorkStack<T>
    {
        Stack<T> _q = new Stack<T>();

        public WorkStack()
        {
        }

        public void Push(T data)
        {
            lock(_q)
            {
                _q.Push(data);
                Monitor.Pulse(_q);

            }
        }

        public void Pop(out T ret)
        {
            lock(_q)
            {
                // Count is checked again after each wake because another consumer may have taken
                // the item.
                while(_q.Count==0)
                {
                    Monitor.Wait(_q);
                }

                ret = _q.Pop();
            }
        }

        public bool Pop(out T ret, TimeSpan towait)
        {
            ret = default(T);
            lock(_q)
            {
                if(_q.Count!=0)
                {
                    ret = _q.Pop();
                    return true;
                }
                else if(Monitor.Wait(_q, towait) && _q.Count != 0)
                {
                    ret = _q.Pop();
                    return true;
                }
                return false;
            }
        }
    }
}
