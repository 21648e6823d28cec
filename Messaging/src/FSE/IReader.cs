/*
 * Reader side of the element format: the bool methods step through elements, while DataType, Name
 * and the typed properties describe the current one.
 */
using System;

namespace FSE
{
   public interface IReader
   {
      bool Read ();
      bool ReadUntilMarker ();
      void Mark ();
      bool Skip ();
      DataType DataType { get; }
      string Name { get; }
      uint DocumentVersion { get; }
      bool Boolean { get; }
      Int32 Int32 { get; }
      Int64 Int64 { get; }
      double Double { get; }
      Guid Guid { get; }
      string String { get; }
      byte[] Bytes { get; }
      Sooid Sooid { get; }
   }
}
