/*
 * Reads the binary element format written by BinaryWriter as a forward-only cursor: each Read call
 * moves to the next element header and exposes its type and name, and its value on demand. A list
 * of ReaderState objects works as a stack with one entry per open nesting level. Entering a
 * Document or ElementList pushes a state, and an EndOfElementList pops back to the parent's entry,
 * which is then reused for the next sibling. Scalar payloads are read lazily by the typed
 * properties and cached in the current state; if no caller asks for them, the next Read skips the
 * bytes. Element names are either literal UTF-8 or indexes into an MRU cache that must stay in
 * step with the writer's.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FSE
{
   public class BinaryReader : IReader
   {
      public BinaryReader (Stream stream)
      {
         _stream = new MyBinaryReader(stream);
         // The root state starts the stack with an empty name and version 0; the first Read fills
         // in the version from the stream.
         ReaderState state = new ReaderState();
         state.Name = "";
         state.DocumentVersion = 0;
         state.DataType = DataType.Root;
         state.AlreadyReadScalarData = false;
         IncrementLevel(state);
      }

      /// <summary>
      /// Records the stack depth that the children of the current list will occupy, one deeper than
      /// now, so ReadUntilMarker can tell this list's closing marker from those of nested lists.
      /// Marks nest: the newest is kept first in _marks and is also cached in _lastmark.
      /// </summary>
      public void Mark ()
      {
         _lastmark = _states.Count+1;
         _marks.AddFirst(_lastmark);
      }

      /// <summary>
      /// Reads like Read but returns false on the EndOfElementList at the marked depth, then drops
      /// that mark and falls back to the previous one. Call Mark while positioned on a list, then
      /// loop on this to visit just its contents. The reader is left on that end marker, so the
      /// next Read pops out of the list.
      /// </summary>
      public bool ReadUntilMarker ()
      {
         if (Read() == false)
         {
            return false;
         }
         if (_state.DataType == DataType.EndOfElementList && _states.Count == _lastmark)
         {
            _marks.RemoveFirst();
            if (_marks.Count != 0)
            {
               _lastmark = _marks.First.Value;
            }
            return false;
         }
         return true;
      }

      /// <summary>
      /// Advances to the next element and returns false once the outermost list has closed. The
      /// current element's type decides whether to descend into it, climb out of a list or step to
      /// a sibling.
      /// </summary>
      public bool Read ()
      {
         // On a zero type, the stream's leading 4-byte version is read; it has no element header,
         // and anything but version 1 throws. The state is then marked Document so the next call
         // descends into it.
         if ((UInt32) _state.DataType == 0)
         {
            _state.DataType = DataType.Document;
            _state.DocumentVersion = _stream.ReadUInt32();
            if (_state.DocumentVersion != 0x1)
            {
               throw new InvalidDocumentVersionException(_state.DocumentVersion);
            }
            return true;
         }

         if (_state.DataType == DataType.Document)
         {
            // Entering a container pushes a fresh state for its first child; the container's own
            // state stays below it on the stack.
            this.IncrementLevel(new ReaderState());
            read_element_up_to_data();
            return true;
         }

         if (_state.DataType == DataType.ElementList)
         {
            this.IncrementLevel(new ReaderState());
            read_element_up_to_data();
            return true;
         }

         if (_state.DataType == DataType.EndOfElementList)
         {
            // Leaving a list pops back to the list's own state, which is then overwritten with the
            // header of the list's next sibling. When only the bottom entry remains, the top-level
            // document has closed and there is nothing more to read.
            this.DecrementLevel();
            if (_states.Count == 1) // only root DataType.Root left
            {
               return false;
            }
            read_element_up_to_data();
            return true;
         }
         
         // Scalars stay at the same level: any unread payload is skipped first, then the next
         // sibling's header replaces the current state.
         if ((_state.DataType & DataType.SCALAR) != 0) // scalar
         {
            // when a scalar is read, skip over it if it's not been read
            if (!_state.AlreadyReadScalarData)
            {
               switch (_state.DataType)
               {
                  case DataType.ByteStream:
                     // Length-prefixed payloads are skipped in 16-byte steps and then the
                     // remainder, e.g. a length of 37 gives skips of 16, 16 and 5. A negative
                     // length throws InvalidDataException.
                     int len = check_length(_stream.ReadInt32());
                     if (len != 0)
                     {
                        int todo = len;  
                        while (todo > 15)
                        {
                           _stream.SkipBytes(16);
                           todo -= 16;
                        }
                        if (todo != 0)
                        {
                           _stream.SkipBytes(todo);
                        }
                     }
                     break;

                  case DataType.Sooid:
                     int len2 = check_length(_stream.ReadInt32());
                     if (len2 != 0)
                     {
                        int todo2 = len2;  
                        while (todo2 > 15)
                        {
                           _stream.SkipBytes(16);
                           todo2 -= 16;
                        }
                        if (todo2 != 0)
                        {
                           _stream.SkipBytes(todo2);
                        }
                     }
                     break;

                  case DataType.String:
                     int len3 = check_length(_stream.ReadInt32());
                     if (len3 != 0)
                     {
                        int todo3 = len3;  
                        while (todo3 > 15)
                        {
                           _stream.SkipBytes(16);
                           todo3 -= 16;
                        }
                        if (todo3 != 0)
                        {
                           _stream.SkipBytes(todo3);
                        }
                     }
                     break;
                  // Fixed-size payloads are skipped by their width. Booleans need no case because
                  // their value is in the type byte and they have no payload.
                  case DataType.Int32: _stream.SkipBytes(4); break;
                  case DataType.Double: _stream.SkipBytes(8); break;
                  case DataType.Int64: _stream.SkipBytes(8); break;
                  case DataType.Guid: _stream.SkipBytes(16); break;
               }
            }
            this.read_element_up_to_data();
            return true;
         }

         throw new InvalidOperationException();
      }

      /// <summary>
      /// Moves past the current element without visiting it. On a container it reads until that
      /// container's own EndOfElementList, found at depth Count+1 (the level of its children), and
      /// leaves the reader on it, so the following Read climbs out. On a scalar or end marker it
      /// returns at once, because the next Read already skips any unread payload. Returns false if
      /// the stream ends first.
      /// </summary>
      public bool Skip ()
      {
         if ((UInt32) _state.DataType == 0)
         {
            throw new Exception("Attempting to Skip() at the root");
         }

         if (_state.DataType == DataType.ElementList || _state.DataType == DataType.Document)
         {
            // go until end of control
            int level = _states.Count+1;
            while (true)
            {
               if (Read() == false)
               {
                  return false;
               }
               if (_state.DataType == DataType.EndOfElementList && _states.Count == level)
               {
                  return true;
               }
            }
         }
         
         if (_state.DataType == DataType.EndOfElementList)
         {
            return true;
         }

         if ((_state.DataType & DataType.SCALAR) != 0) // scalar
         {
            return true;
         }

         throw new InvalidOperationException();
      }

      /// <summary>
      /// The typed getters share one pattern. Each checks the current type and reads the payload
      /// only on the first call, then caches it in the state and marks it read so Read does not
      /// skip it again. Calling a getter for the wrong type throws InvalidOperationException.
      /// </summary>
      public Int32 Int32
      {
         get
         {
            if (_state.DataType == DataType.Int32)
            {
               if (!_state.AlreadyReadScalarData)
               {
                  _state.AlreadyReadScalarData = true;
                  _state.v_int32 = _stream.ReadInt32();
               }
               return _state.v_int32;
            }
            throw new InvalidOperationException();
         }
      }

      public Int64 Int64
      {
         get
         {
            if (_state.DataType == DataType.Int64)
            {
               if (!_state.AlreadyReadScalarData)
               {
                  _state.AlreadyReadScalarData = true;
                  _state.v_int64 = _stream.ReadInt64();
               }
               return _state.v_int64;
            }
            throw new InvalidOperationException();
         }
      }

      public string String
      {
         get
         {
            if (_state.DataType == DataType.String)
            {
               if (!_state.AlreadyReadScalarData)
               {
                  _state.AlreadyReadScalarData = true;
                  // The payload is a 4-byte length followed by that many UTF-8 bytes. A zero
                  // length yields an empty string without reading further, and a negative length
                  // throws in read_bytes.
                  int len = _stream.ReadInt32();
                  if (len != 0)
                  {
                     byte[] _stringreadbuffer = read_bytes(len);
                     _state.v_string = System.Text.Encoding.UTF8.GetString(_stringreadbuffer, 0, _stringreadbuffer.Length);
                  }
                  else
                  {
                     _state.v_string = "";
                  }
               }
               return _state.v_string;
            }
            throw new InvalidOperationException();
         }
      }

      /// <summary>
      /// Copied from the enclosing state on each push, so elements report the version of the
      /// document they are inside.
      /// </summary>
      public uint DocumentVersion
      {
         get
         {
            return _state.DocumentVersion;
         }
      }

      public Guid Guid
      {
         get
         {
            if (_state.DataType == DataType.Guid)
            {
               if (!_state.AlreadyReadScalarData)
               {
                  _state.AlreadyReadScalarData = true;
                  _state.v_guid = _stream.ReadGuid();
               }
               return _state.v_guid;
            }
            throw new InvalidOperationException();
         }
      }

      public byte[] Bytes  
      {
         get
         {
            if (_state.DataType == DataType.ByteStream)
            {
               if (!_state.AlreadyReadScalarData)
               {
                  _state.AlreadyReadScalarData = true;
                  // A zero length gives an empty array rather than null.
                  int len = _stream.ReadInt32();
                  if (len != 0)
                  {
                     _state.v_bytes = read_bytes(len);
                  }
                  else
                  {
                     _state.v_bytes = new byte[0];
                  }
               }
               return _state.v_bytes;
            }
            throw new InvalidOperationException();
         }
      }

      public Sooid Sooid
      {
         get
         {
            if (_state.DataType == DataType.Sooid)
            {
               if (!_state.AlreadyReadScalarData)
               {
                  _state.AlreadyReadScalarData = true;
                  byte[] bytes;
                  // The Sooid is built from whatever bytes follow its 4-byte length, which may be
                  // none.
                  int len = _stream.ReadInt32();
                  if (len != 0)
                  {
                     bytes = read_bytes(len);
                  }
                  else
                  {
                     bytes = new byte[0];
                  }
                  _state.v_sooid = new Sooid(bytes);
               }
               return _state.v_sooid;
            }
            throw new InvalidOperationException();
         }
      }

      /// <summary>
      /// The value lives in the type byte itself (SCALAR_TRUE or SCALAR_FALSE), so nothing is read
      /// from the stream.
      /// </summary>
      public bool Boolean
      {
         get
         {
            if (_state.DataType == DataType.SCALAR_TRUE)
            {
               return true;
            }
            if (_state.DataType == DataType.SCALAR_FALSE)
            {
               return false;
            }
            throw new InvalidOperationException();
         }
      }

      public double Double
      {
         get
         {
            if (_state.DataType == DataType.Double)
            {
               if (!_state.AlreadyReadScalarData)
               {
                  _state.AlreadyReadScalarData = true;
                  _state.v_double = _stream.ReadDouble();
               }
               return _state.v_double;
            }
            throw new InvalidOperationException();
         }
      }

      public string Name
      {
         get
         {
            return _state.Name;
         }
      }
      
      /// <summary>
      /// Folds SCALAR_TRUE and SCALAR_FALSE into Boolean so callers can switch on a single value
      /// and then use the Boolean property.
      /// </summary>
      public DataType DataType
      {
         get
         {
            if (_state.DataType == DataType.SCALAR_TRUE || _state.DataType == DataType.SCALAR_FALSE)
            {
               return DataType.Boolean;
            }
            return _state.DataType;
         }
      }

      /// <summary>
      /// Copies the version down before pushing; a Document header read later overwrites it with
      /// the document's own version.
      /// </summary>
      private void IncrementLevel (ReaderState state)
      {
         if (_state != null)
         {
            state.DocumentVersion = _state.DocumentVersion;
         }

         _state = state;
         _states.Add(state);
      }

      /// <summary>
      /// Read returns false as soon as only the root entry is left, instead of popping further.
      /// </summary>
      private void DecrementLevel ()
      {
         _states.RemoveAt(_states.Count-1);
         _state = _states[_states.Count-1];
      }
      
      /// <summary>
      /// Reads one element header into the current state. The header holds a length of 1 to 4 bytes
      /// whose size is set by the first byte's top bits (0, 10, 110, otherwise 4 bytes), then the
      /// type byte. All but end markers then carry a name, and documents also carry a 4-byte
      /// version. The first two bytes are read together because the shortest header is a one-byte
      /// length plus the type.
      /// </summary>
      private void read_element_up_to_data ()
      {
         this._stream.FillBuffer(this._tmpbuffer, 2);

         // With the top bit clear, the whole first byte is the length, e.g. 0x0C is 12, and the
         // next byte is the type.
         if ((_tmpbuffer[0] & 0x80) == 0)
         {
            _state.ElementLengthInBytes = _tmpbuffer[0]; // 7bits total
            _state.DataType = (DataType) _tmpbuffer[1];
         }
         else if ((_tmpbuffer[0] & 0xC0) == 0x80)
         {
            _state.ElementLengthInBytes = ((uint) _tmpbuffer[0] & 0xC0) << 8 | (uint) _tmpbuffer[1];
            this._stream.FillBuffer(_tmpbuffer, 1);
            _state.DataType = (DataType) _tmpbuffer[0];
         }
         else if ((_tmpbuffer[0] & 0xE0) == 0xC0)
         {
            _state.ElementLengthInBytes = ((uint) _tmpbuffer[0] & 0xE0) << 16 | (uint) _tmpbuffer[1] << 8;
            this._stream.FillBuffer(_tmpbuffer, 2);
            _state.ElementLengthInBytes |= _tmpbuffer[0];
            _state.DataType = (DataType) _tmpbuffer[1];
         }
         else
         {
            _state.ElementLengthInBytes = ((uint) _tmpbuffer[0] & 0xF0) << 24 | (uint) _tmpbuffer[1] << 16;
            this._stream.FillBuffer(_tmpbuffer, 3);
            _state.ElementLengthInBytes |= ((uint) _tmpbuffer[0] << 8) | _tmpbuffer[1];
            _state.DataType = (DataType) _tmpbuffer[2];
         }

         // Clearing the flag means the new element's payload is either read by a getter or skipped
         // by the next Read.
         _state.AlreadyReadScalarData = false;

         // End markers carry no name and do not touch the MRU, matching WriteEndElementList.
         if (_state.DataType == DataType.EndOfElementList)
         {
            _state.Name = "";
            return;
         }


         // The name byte is 0 for an empty name. With its top bit set it marks a cached name whose
         // MRU index is the low 7 bits, e.g. 0x83 is index 3. Otherwise it gives the length of a
         // literal UTF-8 name, which is then added to the MRU.
         byte namelen = _stream.ReadByte();
         if (namelen != 0)
         {
            if ((namelen & 0x80) != 0)
            {
               int mruindex = namelen & 127;
               // The MRU indexer also moves the entry to the front, as the writer's Add does for a
               // repeated name, so both caches evict in the same order.
               _state.Name = _mru[mruindex];
            }
            else
            {
               int tmp_int;
               byte[] _stringreadbuffer = _stream.ReadBytes(namelen);
               _state.Name = System.Text.Encoding.UTF8.GetString(_stringreadbuffer, 0, _stringreadbuffer.Length);
               _mru.Add(_state.Name, out tmp_int);
            }
         }
         else
         {
            // A zero name byte means the element has no name; the writer keeps "" in its MRU
            // too, so it is added here to keep the indexes in step.
            _state.Name = "";
            _mru.Add(_state.Name, out int tmp_int);
         }
         
         // Nested documents carry their own version after the name; only version 1 is accepted.
         if (_state.DataType == DataType.Document)
         {
            _state.DocumentVersion = _stream.ReadUInt32();
            if (_state.DocumentVersion != 0x1)
            {
               throw new InvalidDocumentVersionException(_state.DocumentVersion);
            }
         }
      }

      /// <summary>
      /// Negative lengths throw InvalidDataException; zero and positive values pass through
      /// unchanged.
      /// </summary>
      private static int check_length (int len)
      {
         if (len < 0)
         {
            throw new InvalidDataException("Invalid length: " + len.ToString());
         }
         return len;
      }

      /// <summary>
      /// Payloads up to 64 KiB are read in one call; larger ones are gathered in 64 KiB chunks,
      /// e.g. 150000 bytes as 65536, 65536 and 18928. A short chunk ends the loop, so the array
      /// returned can be shorter than len when the stream runs out.
      /// </summary>
      private byte[] read_bytes (int len)
      {
         check_length(len);
         if (len <= 65536)
         {
            return _stream.ReadBytes(len);
         }
         using (MemoryStream buffer = new MemoryStream())
         {
            int todo = len;
            while (todo > 0)
            {
               int want = Math.Min(todo, 65536);
               byte[] chunk = _stream.ReadBytes(want);
               buffer.Write(chunk, 0, chunk.Length);
               if (chunk.Length < want)
               {
                  break;
               }
               todo -= chunk.Length;
            }
            return buffer.ToArray();
         }
      }

      MyBinaryReader _stream;
      /// <summary>
      /// Kept equal to the last entry of _states by IncrementLevel and DecrementLevel.
      /// </summary>
      ReaderState _state;
      List<ReaderState> _states = new List<ReaderState>();
      /// <summary>
      /// Scratch space for the up to three header bytes read at a time.
      /// </summary>
      byte[] _tmpbuffer = new byte[16];
      /// <summary>
      /// Depths saved by Mark, newest first.
      /// </summary>
      LinkedList<int> _marks = new LinkedList<int>();
      int _lastmark = -1;
      /// <summary>
      /// Names seen in headers, indexed the same way as in the writer that produced the stream.
      /// </summary>
      MRU<string> _mru = new MRU<string>();
   }
}
