/*
 * Writer side of the element format, implemented by TextWriter: each value goes out under a name,
 * and every WriteBeginElementList or WriteBeginDocument is closed by WriteEndElementList.
 */
using System;

namespace FSE
{
   public interface IWriter
   {
      void WriteBeginElementList (string name);
      void WriteBeginDocument (string name, uint version);
      void WriteEndElementList ();
      void WriteInt32 (string name, Int32 v);
      void WriteInt64 (string name, Int64 v);
      void WriteSooid (string name, Sooid v);
      void WriteGuid (string name, Guid v);
      void WriteDouble (string name, Double v);
      void WriteBoolean (string name, bool v);
      void WriteString (string name, string v);
      void WriteByteStream (string name, byte[] v);
      void Flush ();
      void Close ();
   }
}
