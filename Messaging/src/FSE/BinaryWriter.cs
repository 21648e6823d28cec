/*
 * Writes the binary element format that BinaryReader reads onto a System.IO.BinaryWriter: an
 * optional 4-byte version header, then elements. Each element is a header of variable-width
 * length, type byte and name, followed by its payload. Integers are written big-endian byte by
 * byte. Names go through an MRU cache so a repeated name costs one index byte; the reader keeps an
 * identical cache, so every named header must add its name exactly once, in stream order. Elements
 * can be written call by call, where list and document lengths are written as 0, or all at once
 * from a flat object array via WriteElement, which computes container lengths by looking ahead.
 */
using System;
using System.Collections;
using System.IO;

namespace FSE
{
   public class BinaryWriter : IWriter
   {
      public BinaryWriter (Stream stream)
         : this(stream, true)
      {
      }

      public void Close ()
      {
         this._stream.Close();
      }

      public void Flush ()
      {
         this._stream.Flush();
      }

      /// <summary>
      /// The header is version 1 as a big-endian Int32, which BinaryReader's first Read expects.
      /// Passing false starts the stream straight with elements.
      /// </summary>
      public BinaryWriter (Stream stream, bool writeheader)
      {
         this._stream = new System.IO.BinaryWriter(stream);
         if (writeheader)
         {
            this._WriteInt(1);
         }
      }

      public void WriteBeginElementList (string name)
      {
         // The length is left unknown (-1), so the header records 0; the list is closed later with
         // WriteEndElementList.
         _WriteElementHeader(name, (int)DataType.ElementList, -1);
      }

      public void WriteBeginDocument (string name, uint version)
      {
         _WriteDocHeader(name, version, -1);
      }

      public void WriteEndElementList ()
      {
         // The end marker is a fixed length of 5 plus the type byte, with no name, so it does not
         // touch the MRU.
         this._WriteLength(5);
         this._stream.Write((byte) DataType.EndOfElementList);
      }

      public void WriteInt32 (string name, Int32 v)
      {
         this._WriteElementHeader(name, (int)DataType.Int32, 4);
         this._WriteInt(v);
      }

      public void WriteUInt64 (string name, UInt64 v)
      {
         // Tagged as Int64, so a reader sees the same eight bytes through its Int64 property.
         this._WriteElementHeader(name, (int)DataType.Int64, 8);
         this._WriteInt(v);
      }

      public void WriteInt64 (string name, Int64 v)
      {
         this._WriteElementHeader(name, (int)DataType.Int64, 8);
         this._WriteInt(v);
      }

      public void WriteSooid (string name, Sooid v)
      {
         byte[] bytes = v.ToArray();
         // The payload is a 4-byte length and the Sooid's bytes, hence the extra 4 in the data
         // length.
         this._WriteElementHeader(name, (int)DataType.Sooid, bytes.Length + 4);
         this._WriteInt(bytes.Length);
         this._stream.Write(bytes);
      }

      public void WriteGuid (string name, Guid v)
      {
         this._WriteElementHeader(name, (int)DataType.Guid, 16);
         byte[] guidBytes = v.ToByteArray();

         // Guids are weird, guid_parse uses the Microsoft GUID format. MS uses sequential bytes for the first 64 bits, then sequential bits for the final 64 bits, HOWEVER, they write a long in little endian order.
         // .NET just seems to read and write sequential bits to/from a string.
         // This code makes it write it in MS style (so it can be compatible with the rest of the system)
         byte temp;
         // Reverses bytes 0 to 3 and swaps 4 with 5 and 6 with 7; bytes 8 to 15 stay in order.
         temp = guidBytes[0]; guidBytes[0] = guidBytes[3]; guidBytes[3] = temp;
         temp = guidBytes[1]; guidBytes[1] = guidBytes[2]; guidBytes[2] = temp;
         temp = guidBytes[4]; guidBytes[4] = guidBytes[5]; guidBytes[5] = temp;
         temp = guidBytes[6]; guidBytes[6] = guidBytes[7]; guidBytes[7] = temp;

         this._stream.Write(guidBytes);
      }

      public void WriteDouble (string name, Double v)
      {
         this._WriteElementHeader(name, (int)DataType.Double, 8);
         // Written with BinaryWriter's own double encoding rather than the big-endian helpers used
         // for integers.
         this._stream.Write(v);
      }

      public void WriteBoolean (string name, bool v)
      {
         // The value is carried in the type byte, so there is no payload.
         if (v)
         {
            this._WriteElementHeader(name, (int)DataType.SCALAR_TRUE, 0);
         }
         else
         {
            this._WriteElementHeader(name, (int)DataType.SCALAR_FALSE, 0);
         }
      }

      public void WriteString (string name, string v)
      {
         // The length prefix counts UTF-8 bytes, not characters, e.g. "é" gives 2.
         byte[] strbytes = System.Text.Encoding.UTF8.GetBytes(v);
         this._WriteElementHeader(name, (int)DataType.String, strbytes.Length + 4);
         this._WriteInt(strbytes.Length);
         this._stream.Write(strbytes);
      }

      public void WriteByteStream (string name, byte[] v, int offset, int length)
      {
         this._WriteElementHeader(name, (int)DataType.ByteStream, length + 4);
         this._WriteInt(length);
         this._stream.Write(v, offset, length);
      }

      public void WriteByteStream (string name, byte[] v)
      {
         this.WriteByteStream(name, v, 0, v.Length);
      }

      /// <summary>
      /// Takes a flat sequence of type, name and value entries. An ElementList is followed by its
      /// children and a closing EndOfElementList; a Document is followed by its version, its
      /// children and a closing marker. For example (DataType.ElementList, "a", DataType.Int32,
      /// "x", 5, DataType.EndOfElementList) writes one list holding one Int32. Only the first
      /// top-level element is written.
      /// </summary>
      public void WriteElement (params object[] l)
      {
         this._WriteElement(l.GetEnumerator(), false);
      }

      /// <summary>
      /// Estimates the byte size of the entries ahead by walking a copy of the enumerator. Names
      /// are counted in UTF-8 bytes, strings in characters.
      /// </summary>
      int _CountSize (IEnumerator l, bool is_element_list)
      {
         int size = 0;
         do
         {
            // Each entry is charged 8 bytes of header, including the end marker that stops a list.
            size += 8;
            l.MoveNext();
            DataType datatype = (DataType) l.Current;
            if (datatype == DataType.EndOfElementList)
            {
               return size;
            }
            l.MoveNext();
            string name = (string) l.Current;
            // The name costs its UTF-8 bytes plus the name-length byte; the shorter MRU index form
            // is not taken into account.
            size += System.Text.Encoding.UTF8.GetByteCount(name) + 1;
            switch (datatype)
            {
               case DataType.Int32:
                  l.MoveNext();
                  size += 4;
                  break;
               case DataType.Int64:
                  l.MoveNext();
                  size += 8;
                  break;
               case DataType.Double:
                  l.MoveNext();
                  size += 8;
                  break;
               case DataType.Guid:
                  l.MoveNext();
                  size += 16;
                  break;
               case DataType.Sooid:
                  l.MoveNext();
                  size += ((Sooid) l.Current).ArrayLength;
                  break;
               case DataType.String:
                  l.MoveNext();
                  size += 4 + ((string) l.Current).Length;
                  break;
               case DataType.ByteStream:
                  l.MoveNext();
                  size += 4 + ((byte[]) l.Current).Length;
                  break;
               case DataType.ElementList:
                  // Nested lists recurse without consuming a value, since a list has none; the
                  // recursion consumes entries up to its end marker.
                  size += this._CountSize(l, true);
                  break;
               case DataType.Document:
                  // Documents step over their version value, add 4 bytes for it and then size
                  // their children.
                  l.MoveNext();
                  size += 4 + this._CountSize(l, true);
                  break;
               // Booleans only step over the value, which is stored in the type byte.
               case DataType.Boolean:
                  l.MoveNext();
                  break;
            }
         } while (is_element_list);
         return size;
      }

      /// <summary>
      /// Writes entries until the matching EndOfElementList when is_element_list is true, or a
      /// single entry otherwise. It advances the shared enumerator, so a nested call resumes where
      /// the previous one stopped.
      /// </summary>
      void _WriteElement (IEnumerator l, bool is_element_list)
      {
         do
         {
            l.MoveNext();
            DataType datatype = (DataType) l.Current;
            if (datatype == DataType.EndOfElementList)
            {
               this.WriteEndElementList();
               return;
            }
            l.MoveNext();
            string name = (string) l.Current;
            switch (datatype)
            {
               case DataType.Int32:
                  l.MoveNext();
                  this.WriteInt32(name, (int) l.Current);
                  break;
               case DataType.Int64:
                  l.MoveNext();
                  // An Int64 entry may hold either a ulong or a long; both are written under the
                  // Int64 type.
                  if (l.Current is UInt64)
                  {
                     this.WriteUInt64(name, (UInt64) l.Current);
                  }
                  else
                  {
                     this.WriteInt64(name, (Int64) l.Current);
                  }
                  break;
               case DataType.Boolean:
                  l.MoveNext();
                  this.WriteBoolean(name, (bool) l.Current);
                  break;
               case DataType.Double:
                  l.MoveNext();
                  this.WriteDouble(name, (double) l.Current);
                  break;
               case DataType.Guid:
                  l.MoveNext();
                  this.WriteGuid(name, (Guid) l.Current);
                  break;
               case DataType.Sooid:
                  l.MoveNext();
                  this.WriteSooid(name, (Sooid) l.Current);
                  break;
               case DataType.String:
                  l.MoveNext();
                  this.WriteString(name, (string) l.Current);
                  break;
               case DataType.ByteStream:
                  l.MoveNext();
                  this.WriteByteStream(name, (byte[]) l.Current);
                  break;
               case DataType.ElementList:
                  // The list's length is computed on a clone of the enumerator so that the
                  // look-ahead in _CountSize does not move l. This requires the enumerator to
                  // implement ICloneable.
                  this._WriteElementHeader(name, (int)DataType.ElementList, this._CountSize((IEnumerator)((ICloneable) l).Clone(), true));
                  this._WriteElement(l, true);
                  break;
               case DataType.Document:
                  l.MoveNext();
                  int datalen = this._CountSize((IEnumerator)((ICloneable) l).Clone(), true);
                  // The version may be boxed as int or uint, and each needs its own unboxing cast.
                  if (l.Current is int)
                  {
                     this._WriteDocHeader(name, (uint)(int) l.Current, datalen);
                  }
                  else
                  {
                     this._WriteDocHeader(name, (uint) l.Current, datalen);
                  }
                  this._WriteElement(l, true);
                  break;
            }
         } while (is_element_list);
      }

      /// <summary>
      /// Writes the length, the type byte and the name. If the MRU already holds the name, its
      /// index with the top bit set replaces the name; otherwise the name is written as its UTF-8
      /// byte count and bytes. The length counts the name part, the type byte, 4 and the data: a
      /// new name "ab" with an Int32 gives 2 + 1 + 1 + 4 + 4 = 12. A negative datalen writes 0.
      /// </summary>
      void _WriteElementHeader (string name, int datatype, int datalen)
      {
         int mruindex;
         if (!_mru.Add(name, out mruindex))
         {
            mruindex |= 128;
            uint length;
            // the data bytes for the element, 1 byte for the name index, 1 byte for datatype and 4 bytes for the element length


            if(datalen >= 0)
            {
               int overall=0;
               overall+=1+datalen;
               overall+=1;// datatype
               overall+=4;// length
               length = (uint)overall;
            }
            else
            {
               length = 0; // deduct this later
            }
            _WriteLength(length);
            this._stream.Write((byte)datatype);
            this._stream.Write((byte)(mruindex&0xff));
         }
         else
         {
            uint length;
            // the data bytes for the element, 1 byte for datatype, 1 byte for the element name length, name length bytes for the element name
            // and 4 bytes for the element length
            if (datalen >= 0)
            {
               int overall=0;
               overall+=System.Text.Encoding.UTF8.GetByteCount(name);
               overall+=1;
               overall+=1+datalen;
               overall+=4;
               length = (uint)overall;
            }
            else
            {
               // deduct this later
               length = 0;
            }

            _WriteLength(length);


            this._stream.Write((byte)datatype);
            // Literal names must stay under 128 UTF-8 bytes, since the reader treats a name byte
            // with its top bit set as an MRU index.
            this._stream.Write((byte)System.Text.Encoding.UTF8.GetByteCount(name));
            this._stream.Write(System.Text.Encoding.UTF8.GetBytes(name));
         }
      }

      /// <summary>
      /// A known data length grows by 4 for the version written after the header; -1 stays unknown.
      /// </summary>
      void _WriteDocHeader (string name, uint version, int datalen)
      {
         if (datalen != -1)
         {
            datalen += 4;
         }
         this._WriteElementHeader(name, (int)DataType.Document, datalen);
         this._WriteInt((int)version);
      }

      /// <summary>
      /// Writes a length in 1 to 4 bytes, big-endian, with the width marked by the leading bits 0,
      /// 10 or 110 of the first byte and a 0xE0 prefix for the widest form. For example, 300
      /// becomes 0x81 0x2C.
      /// </summary>
      void _WriteLength (uint v)
      {
         if (v <= 127)
         {
            _stream.Write((byte) v);
         }
         else if (v <= 16383)
         {
            _stream.Write((byte)(0x80 | (v >> 8)));
            _stream.Write((byte)(v & 0xFF));
         }
         else if (v <= 2097151)
         {
            _stream.Write((byte)(0xC0 | (v >> 16)));
            _stream.Write((byte)((v & 0xFF00) >> 8));
            _stream.Write((byte)(v & 0xFF));
         }
         else
         {
            _stream.Write((byte)(0xE0 | (v >> 24)));
            _stream.Write((byte)((v & 0xFF0000) >> 16));
            _stream.Write((byte)((v & 0xFF00) >> 8));
            _stream.Write((byte)(v & 0xFF));
         }
      }

      /// <summary>
      /// Big-endian: 1 is written as 00 00 00 01.
      /// </summary>
      void _WriteInt (int v)
      {
         this._stream.Write((byte)((v >> 24) & 0xFF));
         this._stream.Write((byte)((v >> 16) & 0xFF));
         this._stream.Write((byte)((v >> 8) & 0xFF));
         this._stream.Write((byte)(v & 0xFF));
      }

      /// <summary>
      /// The same big-endian order over eight bytes; the UInt64 overload below differs only in its
      /// input type.
      /// </summary>
      void _WriteInt (Int64 v)
      {
         this._stream.Write((byte)((v >> 56) & 0xFF));
         this._stream.Write((byte)((v >> 48) & 0xFF));
         this._stream.Write((byte)((v >> 40) & 0xFF));
         this._stream.Write((byte)((v >> 32) & 0xFF));
         this._stream.Write((byte)((v >> 24) & 0xFF));
         this._stream.Write((byte)((v >> 16) & 0xFF));
         this._stream.Write((byte)((v >> 8) & 0xFF));
         this._stream.Write((byte)(v & 0xFF));
      }

      void _WriteInt (UInt64 v)
      {
         this._stream.Write((byte)((v >> 56) & 0xFF));
         this._stream.Write((byte)((v >> 48) & 0xFF));
         this._stream.Write((byte)((v >> 40) & 0xFF));
         this._stream.Write((byte)((v >> 32) & 0xFF));
         this._stream.Write((byte)((v >> 24) & 0xFF));
         this._stream.Write((byte)((v >> 16) & 0xFF));
         this._stream.Write((byte)((v >> 8) & 0xFF));
         this._stream.Write((byte)(v & 0xFF));
      }

      System.IO.BinaryWriter _stream;
      /// <summary>
      /// Must see the same names in the same order as the reading side's MRU.
      /// </summary>
      MRU<string> _mru = new MRU<string>();
   }
}
