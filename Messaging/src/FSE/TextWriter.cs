using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace FSE
{
   public enum TextWriterOptions
   {
      /// <summary>
      /// One element per line, indented three spaces per level, as FseBinaryToText prints.
      /// </summary>
      Indented,
      /// <summary>
      /// All elements on one line, separated by single spaces.
      /// </summary>
      Compact
   }

   /// <summary>
   /// Writes the text form of the format (UTF-8): the syntax of FseBinaryToText, with Int64 always
   /// in 16 hex digits so it reads back as Int64, doubles in invariant round-trip form, strings with
   /// \\ and \" escaped too, and byte streams as 0b{base64} so they cannot be taken for a name or a
   /// number. Like BinaryWriter it opens the stream's root document (V1 {) in the constructor; the
   /// last WriteEndElementList closes it.
   /// </summary>
   public class TextWriter : IWriter
   {
      public TextWriter (Stream stream)
         : this(stream, TextWriterOptions.Indented)
      {
      }

      public TextWriter (Stream stream, TextWriterOptions options)
      {
         _stream = stream;
         _compact = options == TextWriterOptions.Compact;
         _Open("", "V1 ");
      }

      public void Close ()
      {
         _stream.Close();
      }

      public void Flush ()
      {
         _stream.Flush();
      }

      public void WriteBeginElementList (string name)
      {
         _Open(name, "");
      }

      public void WriteBeginDocument (string name, uint version)
      {
         _Open(name, "V" + version.ToString(CultureInfo.InvariantCulture) + " ");
      }

      public void WriteEndElementList ()
      {
         --_level;
         _Line("", "}");
      }

      public void WriteInt32 (string name, Int32 v)
      {
         _Line(name, String.Format("0x{0:X}", v));
      }

      public void WriteInt64 (string name, Int64 v)
      {
         _Line(name, String.Format("0x{0:X16}", v));
      }

      public void WriteSooid (string name, Sooid v)
      {
         _Line(name, String.Format("0s{{{0}}}", v));
      }

      public void WriteGuid (string name, Guid v)
      {
         _Line(name, String.Format("0g{{{0}}}", v));
      }

      public void WriteDouble (string name, Double v)
      {
         string s = v.ToString("R", CultureInfo.InvariantCulture);
         // Like the dump, a double always shows a decimal point or exponent.
         if (s.IndexOfAny(new char[] { '.', 'E' }) == -1)
         {
            s += ".0";
         }
         _Line(name, s);
      }

      public void WriteBoolean (string name, bool v)
      {
         _Line(name, v ? "t" : "f");
      }

      public void WriteString (string name, string v)
      {
         StringBuilder b = new StringBuilder("\"");
         foreach (char c in v)
         {
            switch (c)
            {
               case '\\': b.Append("\\\\"); break;
               case '"': b.Append("\\\""); break;
               case '\n': b.Append("\\n"); break;
               case '\r': b.Append("\\r"); break;
               case '\t': b.Append("\\t"); break;
               default: b.Append(c); break;
            }
         }
         _Line(name, b.Append('"').ToString());
      }

      public void WriteByteStream (string name, byte[] v)
      {
         _Line(name, "0b{" + System.Convert.ToBase64String(v) + "}");
      }

      void _Open (string name, string version)
      {
         _Line(name, version + "{");
         ++_level;
      }

      void _Line (string name, string value)
      {
         StringBuilder b = new StringBuilder();
         if (_compact)
         {
            if (_started)
            {
               b.Append(' ');
            }
         }
         else
         {
            for (int i = 0; i < _level; i++)
            {
               b.Append("   ");
            }
         }
         _started = true;
         if (name.Length != 0)
         {
            b.Append(name).Append(' ');
         }
         b.Append(value);
         if (!_compact || (_level == 0 && value == "}"))
         {
            b.Append('\n');
         }
         byte[] tmp = Encoding.UTF8.GetBytes(b.ToString());
         _stream.Write(tmp, 0, tmp.Length);
      }

      Stream _stream;
      bool _compact;
      bool _started;
      int _level;
   }
}
