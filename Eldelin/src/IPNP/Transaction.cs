namespace Eldelin.IPNP {
   /// <summary>
   /// A request of items to one device through IO; the callback gets the reply, at most once.
   /// </summary>
   public class Transaction {
      readonly Device _src;
      readonly Serial _serial;
      readonly Device _dst;
      readonly Items _items;
      readonly ResponseHandler _cb;

      public Transaction(Device src, Serial serial, Device dst, Items items, ResponseHandler cb) {
         _src = src;
         _serial = serial;
         _dst = dst;
         _items = items;
         _cb = cb;
      }

      public void Send() {
         IO.Default.Request(_src, _serial, _dst, _items, _cb);
      }
   }
}
