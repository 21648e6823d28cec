using System.Threading;

namespace Eldelin
{
    /// <summary>
    /// A SynchronizationContext that hands Post and Send to the thread owning the ISendPost.
    /// </summary>
    public class ISendPostSynchronizationContext : SynchronizationContext
    {
        readonly ISendPost _sp;

        public ISendPostSynchronizationContext(ISendPost sp)
        {
            _sp = sp;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            _sp.Post(d, state);
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            _sp.Send(d, state);
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }
    }
}
