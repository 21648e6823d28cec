/*
 * Generic delegate shapes shared across the library: a value-returning producer, void actions of
 * one to eight arguments, a no-argument thunk, one- and two-argument callbacks, a boolean test,
 * and a callback that also receives a total count.
 */
using System;

namespace Eldelin
{
    public delegate T Returns<T>       ();
    public delegate void Helper <A>     (A a);
    public delegate void Helper <A,B>   (A a,B b);
    public delegate void Helper <A,B,C> (A a,B b,C c);
    public delegate void Helper <A,B,C,D> (A a, B b, C c, D d);
    public delegate void Helper <A,B,C,D,E> (A a, B b, C c, D d, E e);
    public delegate void Helper <A,B,C,D,E,F> (A a, B b, C c, D d, E e, F f);
    public delegate void Helper <A,B,C,D,E,F,G> (A a, B b, C c, D d, E e, F f, G g);
    public delegate void Helper <A,B,C,D,E,F,G,H> (A a, B b, C c, D d, E e, F f, G g, H h);

    public delegate void Thunk();

    public delegate void Callback<T>(T x);
    public delegate void Callback<T, U>(T x, U y);

    public delegate bool Predicate<T>(T x);

    public delegate void CallbackWithCount<T>(T x, int totalresults);

    /// <summary>
    /// Mirrors the Post and Send pair of a synchronization context, each taking a
    /// SendOrPostCallback and its state object.
    /// </summary>
    public interface ISendPost
    {
        void Post(System.Threading.SendOrPostCallback d, object state);
        void Send(System.Threading.SendOrPostCallback d, object state);
    }
}
