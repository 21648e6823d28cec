/*
 * Holds one lexical token for a text parser: its kind, where it starts, and one value field per
 * kind, of which only the field matching Type is meaningful.
 */
using System;
using System.Globalization;

namespace FSE
{
   struct _Token
   {
      public _TokenType Type;
      public int StartOff;
      public int StartLine;
      public string IdentifierValue;
      public int IntValue;
      public long Int64Value;
      public byte[] Base64Value;
      public double DoubleValue;
      public Guid GuidValue;
      public Sooid SooidValue;
      public string StringValue;

      /// <summary>
      /// Short form for diagnostics; only Base64 blobs hide their value.
      /// </summary>
      public override string ToString ()
      {
         switch (Type)
         {
            case _TokenType.LCurly: return "{";
            case _TokenType.RCurly: return "}";
            case _TokenType.Identifier: return "ID(" + IdentifierValue + ")";
            case _TokenType.String: return "STRING(" + StringValue + ")";
            case _TokenType.Int: return "INT(" + IntValue.ToString() + ")";
            case _TokenType.Int64: return "INT64(" + Int64Value.ToString() + ")";
            case _TokenType.Double: return "DOUBLE(" + DoubleValue.ToString() + ")";
            case _TokenType.Base64Blob: return "BLOB";
            case _TokenType.Guid: return "GUID(" + GuidValue.ToString() + ")";
            case _TokenType.Sooid: return "SOOID(" + SooidValue.ToString() + ")";
         }
         return "INVALID";
      }

      /// <summary>
      /// Booleans are the identifiers t and f, the form FseBinaryToText prints.
      /// </summary>
      public bool BooleanValue
      {
         get
         {
            if (IdentifierValue != null)
            {
               if (IdentifierValue == "t") return true;
               if (IdentifierValue == "f") return false;
            }
            throw new InvalidOperationException();
         }
      }

      /// <summary>
      /// Version identifiers are V followed by an unsigned number parsed with invariant culture,
      /// e.g. V1 gives 1. Anything else throws FormatException, and a token without an identifier
      /// throws InvalidOperationException.
      /// </summary>
      public uint VersionValue
      {
         get
         {
            if (IdentifierValue != null)
            {
               if (IdentifierValue[0] != 'V') throw new FormatException();
               uint ret;
               if (UInt32.TryParse(IdentifierValue.Substring(1), System.Globalization.NumberStyles.Integer, System.Globalization.NumberFormatInfo.InvariantInfo, out ret))
               {
                  return ret;
               }
               throw new FormatException();
            }
            throw new InvalidOperationException();
         }
      }
   }
}
