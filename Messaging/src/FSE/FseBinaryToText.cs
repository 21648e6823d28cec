/*
 * Turns a binary stream into indented text by walking it with BinaryReader. Each element becomes a
 * line holding its name and a rendering of its value; containers open a brace and raise the
 * indent, and end markers close one at the lower indent. Output is UTF-8 written straight to the
 * output stream.
 */
using System;
using System.IO;

namespace FSE
{
   public class FseBinaryToText
   {
      /// <summary>
      /// Three spaces per level, e.g. level 2 gives six.
      /// </summary>
      static string spaces (int n)
      {
         string s = "";
         while (n-- != 0)
         {
            s += "   ";
         }
         return s;
      }
      public static void Convert (Stream sin, Stream sout)
      {
         BinaryReader f = new BinaryReader(sin);
         
         int level = 0;
         // The first element read is the top-level document taken from the stream header, printed
         // with an empty name as V1 {.
         while (f.Read())
         {
            if (f.DataType == DataType.EndOfElementList)
            {
               --level;
               Out(sout, String.Format("{0}}}\n", spaces(level)));
               continue;
            }

            string space;
            if (f.Name.Length != 0)
            {
               space = " ";
            }
            else
            {
               space = "";
            }

            Out(sout, String.Format("{0}{1}{2}", spaces(level), f.Name, space));

            switch (f.DataType)
            {
            case DataType.SCALAR_TRUE:
            case DataType.SCALAR_FALSE:
               break;
            case DataType.Document:
               Out(sout, String.Format("V{0} {{\n", f.DocumentVersion));
               ++level;
               break;

            case DataType.ElementList:
               Out(sout, "{\n");
               ++level;
               break;

            case DataType.ByteStream:
               Out(sout, System.Convert.ToBase64String(f.Bytes) + "\n");
               break;

            case DataType.String:
               string s = f.String;
               // Newlines, carriage returns and tabs are escaped so each value stays on one line.
               s = s.Replace("\n", "\\n");
               s = s.Replace("\r", "\\r");
               s = s.Replace("\t", "\\t");
               Out(sout, String.Format("\"{0}\"\n", s));
               break;

            case DataType.Boolean:
               Out(sout, String.Format("{0}\n", f.Boolean?'t':'f'));
               break;
            
            case DataType.Int32:
               // Hex via the X format, so negative values show their two's complement, e.g. -1 as
               // 0xFFFFFFFF.
               Out(sout, String.Format("0x{0:X}\n", f.Int32));
               break;
            
            case DataType.Double:
               // The format keeps at least one digit on each side of the point, e.g. 3 prints as
               // 3.0.
               Out(sout, String.Format("{0}\n", f.Double.ToString("#########################0.0#########################")));
               break;
            
            case DataType.Int64:
               Out(sout, String.Format("0x{0:X}\n", f.Int64));
               break;
            
            case DataType.Sooid:
               Out(sout, String.Format("0s{{{0}}}\n", f.Sooid));
               break;
            
            case DataType.Guid:
               Out(sout, String.Format("0g{{{0}}}\n", f.Guid));
               break;
            }
         }
      }

      static void Out (Stream sout, string s)
      {
         byte[] tmp = System.Text.Encoding.UTF8.GetBytes(s);
         sout.Write(tmp, 0, tmp.Length);
      }
   }
}
