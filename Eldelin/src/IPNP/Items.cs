/*
 * Defines the items of a binary message: a container plus four item kinds. Each kind reports a
 * numeric type tag and writes itself to a BinaryWriter, and its internal constructor reads the
 * same layout back from a BinaryReader. Counts and long lengths are two-byte little-endian values,
 * and names and the command carry a one-byte length before their UTF-8 bytes. Each reading
 * constructor must consume fields in exactly the order Write emits them, so a change to one side
 * needs the same change on the other.
 */
using System.IO;
using System.Collections;
using System.Collections.Generic;

namespace Eldelin.IPNP {
   public class Items : IEnumerable<IItem> {
      /// <summary>
      /// Items stay in the order they were added, and enumeration and the Get methods walk them
      /// front to back.
      /// </summary>
      private List<IItem> _list = new List<IItem>();
      public Items() {
      }
      /// <summary>
      /// Adds each element of the given list, so later changes to that list do not alter this
      /// container.
      /// </summary>
      public Items(IList<IItem> list) {
         foreach( IItem item in list )
            _list.Add(item);
      }
      public Items(params IItem[] list) {
         foreach( IItem item in list )
            _list.Add(item);
      }
      IEnumerator<IItem> IEnumerable<IItem>.GetEnumerator() {
         foreach(IItem item in _list) {
            yield return item;
         }
      }
      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
         foreach(IItem item in _list) {
            yield return item;
         }
      }
      public int Count {
         get { return _list.Count; }
      }
      public void Add(IItem item) {
         _list.Add(item);
      }
      /// <summary>
      /// Returns the first DiscoveryItem in insertion order, or null when there is none. For
      /// example, [QueryItem, DiscoveryItem A, DiscoveryItem B] yields A, and B is never returned.
      /// </summary>
      public DiscoveryItem GetDiscoveryItem() {
         foreach( IItem item in _list ) {
            if( item is DiscoveryItem )
               return (DiscoveryItem)item;
         }
         return null;
      }
      public QueryResponseItem GetQueryResponseItem() {
         foreach( IItem item in _list ) {
            if( item is QueryResponseItem )
               return (QueryResponseItem)item;
         }
         return null;
      }
      public CommandResponseItem GetCommandResponseItem() {
         foreach( IItem item in _list ) {
            if( item is CommandResponseItem )
               return (CommandResponseItem)item;
         }
         return null;
      }
   }

   public class QueryItem: IItem {
      /// <summary>
      /// The list passed to the constructor is stored as given, so edits the caller makes to it
      /// afterwards change what Write emits.
      /// </summary>
      private IList<string> _names;
      public QueryItem(IList<string> names) {
         _names= names;
      }
      public IEnumerable<string> Names { get { return _names; } }
      public ushort ItemType { get { return (ushort)ITEMT.QUERY; } }
      public void Write(BinaryWriter w) {
         // For names ["ab"] the output is 01 00 (the count), then 02 (the length), then 61 62. The
         // one-byte length limits each name to 255 UTF-8 bytes.
         w.Write((ushort)_names.Count);
         foreach(string name in _names) {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(name);
            w.Write((byte)bytes.Length);
            w.Write(bytes);
         }
      }
      internal QueryItem(BinaryReader r) {
         _names = new List<string>();
         int count = r.ReadUInt16();
         // The post-decrement test runs the body exactly count times, and a count of 0 leaves the
         // list empty.
         while(count-- != 0) {
            int len = r.ReadByte();
            _names.Add(System.Text.Encoding.UTF8.GetString(r.ReadBytes(len), 0, len));
         }
      }
   }

   public class QueryResponseItem: IItem {
      /// <summary>
      /// Names are unique keys, so setting an existing name replaces its value.
      /// </summary>
      private Dictionary<string, string> _responses= new Dictionary<string, string>();
      public QueryResponseItem() {
      }
      public void SetResponse(string n, string v) {
         _responses[n]= v;
      }
      public void UnsetResponse(string n) {
         if (_responses.ContainsKey(n)) {
            _responses.Remove(n);
         }
      }
      public void ClearResponses() {
         _responses.Clear();
      }
      /// <summary>
      /// Returns null when the name has no response.
      /// </summary>
      public string GetResponse(string n) {
         string v= null;
         _responses.TryGetValue(n, out v);
         return v;
      }


      public ushort ItemType { get { return (ushort)ITEMT.QUERYRESPONSE; } }
      public void Write(BinaryWriter w) {
         w.Write((ushort)_responses.Count);
         foreach(KeyValuePair<string, string> kvp in _responses) {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(kvp.Key);
            w.Write((byte)bytes.Length);
            w.Write(bytes);
            bytes = System.Text.Encoding.UTF8.GetBytes(kvp.Value);
            // Values get a two-byte length, so each value holds up to 65535 UTF-8 bytes, while
            // names stay limited to 255.
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
         }
      }
      internal QueryResponseItem(BinaryReader r) {
         int count = r.ReadUInt16();
         while(count-- != 0) {
            int len = r.ReadByte();
            string name = System.Text.Encoding.UTF8.GetString(r.ReadBytes(len), 0, len);
            len = r.ReadUInt16();
            string value = System.Text.Encoding.UTF8.GetString(r.ReadBytes(len), 0, len);
            // If the same name appears twice in the stream, the later value overwrites the earlier
            // one and the item ends up with fewer entries than the count read.
            _responses[name]= value;
         }
      }
      /// <summary>
      /// Pairs are yielded lazily from the live dictionary, so calling SetResponse or UnsetResponse
      /// during enumeration makes the dictionary throw.
      /// </summary>
      public IEnumerable<KeyValuePair<string, string>> Responses {
         get {
            foreach(KeyValuePair<string, string> kvp in _responses) {
               yield return kvp;
            }
         }
      }
   }

   public class CommandItem: IItem {
      private string _command;
      private Dictionary<string, byte[]> _params= new Dictionary<string, byte[]>();
      public CommandItem(string command) {
         _command= command;
      }
      public string Command { get { return _command; } }
      /// <summary>
      /// Stores the caller's array itself, so later writes to that array change the parameter.
      /// </summary>
      public void SetParam(string n, byte[] v) {
         _params[n]= v;
      }
      /// <summary>
      /// Copies only the first sz bytes into a new array. For example, v of length 10 with sz 4
      /// stores bytes 0 to 3. An sz larger than v.Length makes Array.Copy throw.
      /// </summary>
      public void SetParam(string n, byte[] v, int sz) {
         byte[] params1= new byte[sz];
         System.Array.Copy(v, 0, params1, 0, sz);
         SetParam(n, params1);
      }
      public void SetParam(string n, string v) {
         _params[n]= System.Text.Encoding.UTF8.GetBytes(v);
      }
      public void UnsetParam(string n) {
         if (_params.ContainsKey(n)) {
            _params.Remove(n);
         }
      }
      public void ClearParams() {
         _params.Clear();
      }
      /// <summary>
      /// Decodes the stored bytes as UTF-8, or returns null when the name is absent. Binary
      /// parameters may not survive this decoding, so GetParamByteArray returns the raw bytes
      /// instead.
      /// </summary>
      public string GetParam(string n) {
         byte[] v= null;
         _params.TryGetValue(n, out v);
         if (v == null)
            return null;
         return System.Text.Encoding.UTF8.GetString(v, 0, v.Length);
      }
      public byte[] GetParamByteArray(string n) {
         byte[] v= null;
         _params.TryGetValue(n, out v);
         return v;
      }
      public IEnumerable<KeyValuePair<string, byte[]>> Params { 
         get {
            foreach(KeyValuePair<string, byte[]> kvp in _params) {
               yield return kvp;
            }
         }
      }

      public ushort ItemType { get { return (ushort)ITEMT.COMMAND; } }
      /// <summary>
      /// The layout is the command name first, then the parameter count, then each name with its
      /// raw value bytes behind a two-byte length.
      /// </summary>
      public void Write(BinaryWriter w) {
         byte[] bytes= System.Text.Encoding.UTF8.GetBytes(_command);
         w.Write((byte)bytes.Length);
         w.Write(bytes);
         w.Write((ushort)_params.Count);
         foreach(KeyValuePair<string, byte[]> kvp in _params) {
            bytes= System.Text.Encoding.UTF8.GetBytes(kvp.Key);
            w.Write((byte)bytes.Length);
            w.Write(bytes);
            bytes= kvp.Value;
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
         }
      }
      /// <summary>
      /// Reads the command, count and parameters in the same order Write produced them. A duplicate
      /// parameter name keeps the last value.
      /// </summary>
      internal CommandItem(BinaryReader r) {
         int len= r.ReadByte();
         _command= System.Text.Encoding.UTF8.GetString(r.ReadBytes(len), 0, len);
         int count= r.ReadUInt16();
         while(count-- != 0) {
            len= r.ReadByte();
            string name= System.Text.Encoding.UTF8.GetString(r.ReadBytes(len), 0, len);
            len= r.ReadUInt16();
            byte[] value= r.ReadBytes(len);
            _params[name]= value;
         }
      }
   }

   public class CommandResponseItem : IItem {
      /// <summary>
      /// Uses the same dictionary rules and the same wire layout as QueryResponseItem, differing
      /// only in its type tag.
      /// </summary>
      private Dictionary<string, string> _responses= new Dictionary<string, string>();
      public CommandResponseItem() {
      }
      public void SetResponse(string n, string v) {
         _responses[n]= v;
      } 
      public void UnsetResponse(string n) {
         if (_responses.ContainsKey(n)) {
            _responses.Remove(n);
         }
      }
      public void ClearResponses() {
         _responses.Clear();
      }
      public string GetResponse(string n) {
         string v= null;
         _responses.TryGetValue(n, out v);
         return v;
      }

      public ushort ItemType { get { return (ushort)ITEMT.COMMANDRESPONSE; } }
      public void Write(BinaryWriter w) {
         w.Write((ushort)_responses.Count);
         foreach(KeyValuePair<string, string> kvp in _responses) {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(kvp.Key);
            w.Write((byte)bytes.Length);
            w.Write(bytes);
            bytes = System.Text.Encoding.UTF8.GetBytes(kvp.Value);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
         }
      }
      public IEnumerable<KeyValuePair<string, string>> Responses { 
         get {
            foreach(KeyValuePair<string, string> kvp in _responses) {
               yield return kvp;
            }
         }
      }
      /// <summary>
      /// Mirrors Write: a two-byte count, then for each entry a name with a one-byte length and a
      /// value with a two-byte length.
      /// </summary>
      internal CommandResponseItem(BinaryReader r) {
         int count = r.ReadUInt16();
         while(count-- != 0) {
            int len = r.ReadByte();
            string name = System.Text.Encoding.UTF8.GetString(r.ReadBytes(len), 0, len);
            len = r.ReadUInt16();
            string value = System.Text.Encoding.UTF8.GetString(r.ReadBytes(len), 0, len);
            _responses[name]= value;
         }
      }

   }
}
