using System.Collections.Generic;

namespace FSE
{
   /// <summary>
   /// Fixed table of up to 128 recent values, matching the 7-bit index in a name byte. Once full, a
   /// new value takes over the slot of the least recently used one.
   /// </summary>
   public class MRU<T>
   {
      // 1 byte header, 7 bit allows 128 strings
      Node<T>[] _fixed = new Node<T>[128];
      LinkedList<Node<T>> _list = new LinkedList<Node<T>>();
      Dictionary<T,LinkedListNode<Node<T>>> _index = new Dictionary<T, LinkedListNode<Node<T>>>();
      int _fixedcount = 0;
      
      public T this[int index]
      {
         get
         {
            Node<T> n = _fixed[index];
            if (n == null)
            {
               throw new KeyNotFoundException("No entry at index " + index.ToString());
            }
            // Reading an entry by index also marks it as most recently used, the same way Add does
            // on a hit, so reader and writer evict the same slot.
            _list.Remove(n.llnode);
            _list.AddFirst(n.llnode);
            return n.item;
         }
      }

      /// <summary>
      /// Returns false when the item is already present and outindex holds its slot. Returns true
      /// when it was newly stored, with outindex -1, or with the reused slot number when the table
      /// was full.
      /// </summary>
      public bool Add (T item, out int outindex)
      {
         outindex = -1;
         if (_fixed.Length == 0)
         {
            return true;
         }

         LinkedListNode<Node<T>> n;
         if (_index.TryGetValue(item, out n))
         {
            // need to push it to the top of the list
            _fixed[n.Value.index] = n.Value; // set index for writing
            _list.Remove(n);
            _list.AddFirst(n);
            outindex = n.Value.index; // negative -> write literal, non negative -> write index
            return false;
         }
         else
         {
            // On eviction the node keeps its slot number but takes the new item, so that index now
            // refers to the new value.
            if (_index.Count == _fixed.Length)
            {
               // reuse least recently used pointer
               Node<T> _stemp = _list.Last.Value; // least recently used item
               _index.Remove(_stemp.item);
               _list.RemoveLast();

               // push to top of list
               _stemp.item = item;
               _fixed[_stemp.index] = _stemp; // set new string
               _list.AddFirst(_stemp.llnode);
               _index.Add(_stemp.item, _stemp.llnode);
               outindex = _stemp.index;
            }
            else
            {
               Node<T> ret = new Node<T>();
               LinkedListNode<Node<T>> ll = new LinkedListNode<Node<T>>(ret);
               ret.item = item;
               ret.index = _fixedcount++;
               _fixed[ret.index] = ret; // set new string
               _list.AddFirst(ll);
               ret.llnode = ll;
               _index.Add(ret.item, ll);
               outindex = -1; // literal index
            }
         }

         return true;
      }

      class Node<TT>
      {
         public TT item;
         public int index;
         public LinkedListNode<Node<T>> llnode;
         public override int GetHashCode()
         {
            return this.item.GetHashCode();
         }
      }
   }
}
