/*
 * Parses the text form of the element format into the same pull-style sequence of elements that
 * BinaryReader produces, one element per Read. Characters pass through a one-character lookahead
 * (_PeekChar and _ReadChar, which also track line and column), and tokens pass through a one-token
 * lookahead (_Lex via _Peek and _Take). _ReadElement uses the token lookahead to decide whether an
 * identifier is an element's name or its value. Read keeps _depth in step with BinaryReader's
 * state count: it starts at 1, rises on moving past a list or document header, falls on moving
 * past a closing brace, and ends the document when it drops back to 1. The value getters read from
 * the last value token, so a value is available only until the next Read.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace FSE
{
   /// <summary>
   /// Reads the text form written by TextWriter (and the FseBinaryToText dump, byte streams aside):
   /// each element is an optional name and a value: "{" opens a list, "V1 {" a document, "}" ends
   /// either; values are "string", t/f, 0x hex or decimal integers (more than 8 hex digits make an
   /// Int64), doubles with a point or exponent, 0g{guid}, 0s{sooid} and 0b{base64}. Levels, marks
   /// and Skip behave as in BinaryReader. Syntax errors throw ParseException with the position.
   /// </summary>
   public class TextReader : IReader
   {
      public TextReader (Stream stream)
      {
         // Input is decoded as UTF-8, and no text is read until the first Read.
         _r = new StreamReader(stream, Encoding.UTF8);
      }

      public void Mark ()
      {
         // As in the binary reader, the mark is one level deeper than now because the closing
         // brace of the next entered list is read after _depth has been raised. For example, Mark
         // on a list at depth 2 records 3; Read then raises _depth to 3, and that list's "}" is
         // reported at depth 3.
         _lastmark = _depth+1;
         _marks.AddFirst(_lastmark);
      }

      public bool ReadUntilMarker ()
      {
         if (Read() == false)
         {
            return false;
         }
         // Returning false pops the mark so an outer mark becomes active again; the reader stays
         // positioned on the closing brace.
         if (_type == DataType.EndOfElementList && _depth == _lastmark)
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

      public bool Read ()
      {
         if (_type == DataType.Root)
         {
            // The text starts with the root document, as the binary form starts with its version.
            _ReadElement();
            // A bare list or value at the top of the text fails here, with the error position
            // taken from the token just read.
            if (_type != DataType.Document)
            {
               throw new ParseException("Document expected", _value.StartLine, _value.StartOff);
            }
            return true;
         }
         // The header just returned is entered now, so its children and its closing brace are read
         // one level deeper.
         if (_type == DataType.Document || _type == DataType.ElementList)
         {
            ++_depth;
         }
         else if (_type == DataType.EndOfElementList)
         {
            // Moving past a closing brace returns to the parent; depth 1 means the root document's
            // brace was the last element, so this call reads nothing more.
            --_depth;
            if (_depth == 1)
            {
               return false;
            }
         }
         _ReadElement();
         return true;
      }

      public bool Skip ()
      {
         if (_type == DataType.Root)
         {
            throw new Exception("Attempting to Skip() at the root");
         }
         if (_type == DataType.ElementList || _type == DataType.Document)
         {
            // The target is the "}" one level deeper, which belongs to this element; braces of
            // nested children arrive at greater depths and are passed over. For example, at depth
            // 2 the target is 3, and a child list's brace arrives at depth 4.
            int level = _depth+1;
            while (true)
            {
               if (Read() == false)
               {
                  return false;
               }
               if (_type == DataType.EndOfElementList && _depth == level)
               {
                  return true;
               }
            }
         }
         // Scalars and closing braces need no extra work because each value token is fully
         // consumed when it is lexed.
         return true;
      }

      public DataType DataType { get { return _type; } }
      public string Name { get { return _name; } }
      public uint DocumentVersion { get { return _version; } }
      /// <summary>
      /// Each getter throws InvalidOperationException when the current element has another type;
      /// values come from the token saved in _value, so nothing is skipped or cached.
      /// </summary>
      public bool Boolean { get { _Check(DataType.Boolean); return _value.BooleanValue; } }
      public Int32 Int32 { get { _Check(DataType.Int32); return _value.IntValue; } }
      public Int64 Int64 { get { _Check(DataType.Int64); return _value.Int64Value; } }
      public double Double { get { _Check(DataType.Double); return _value.DoubleValue; } }
      public Guid Guid { get { _Check(DataType.Guid); return _value.GuidValue; } }
      public string String { get { _Check(DataType.String); return _value.StringValue; } }
      public byte[] Bytes { get { _Check(DataType.ByteStream); return _value.Base64Value; } }
      public Sooid Sooid { get { _Check(DataType.Sooid); return _value.SooidValue; } }

      void _Check (DataType t)
      {
         if (_type != t)
         {
            throw new InvalidOperationException();
         }
      }

      /// <summary>
      /// An identifier is the element's name unless it is itself the value: a boolean or version
      /// followed by the end of its list, or a version followed by "{".
      /// </summary>
      void _ReadElement ()
      {
         _Token t = _Take();
         // _name is cleared first so an unnamed element never reports the previous element's name.
         _name = "";
         if (t.Type == _TokenType.Identifier)
         {
            _Token n;
            // Lookahead decides the role of an identifier. In "count 5", count is followed by a
            // value and becomes the name. In "t }", t is followed by the closing brace and stays
            // the value. In "V1 {", a version before "{" stays the value, while in "doc V1 {" doc
            // is the name. An identifier at the end of input also stays the value.
            if (_Peek(out n) && n.Type != _TokenType.RCurly && !(n.Type == _TokenType.LCurly && _IsVersion(t)))
            {
               _name = t.IdentifierValue;
               t = _Take();
            }
         }
         _value = t;
         switch (t.Type)
         {
            case _TokenType.RCurly:
               if (_name.Length != 0)
               {
                  throw new ParseException("Value expected for " + _name, t.StartLine, t.StartOff);
               }
               _type = DataType.EndOfElementList;
               return;
            // A bare "{" opens a list; a document is recognised only through a version identifier
            // below.
            case _TokenType.LCurly: _type = DataType.ElementList; return;
            case _TokenType.String: _type = DataType.String; return;
            case _TokenType.Int: _type = DataType.Int32; return;
            case _TokenType.Int64: _type = DataType.Int64; return;
            case _TokenType.Double: _type = DataType.Double; return;
            case _TokenType.Base64Blob: _type = DataType.ByteStream; return;
            case _TokenType.Guid: _type = DataType.Guid; return;
            case _TokenType.Sooid: _type = DataType.Sooid; return;
         }
         // Any other identifier in value position must be t, f, or a version followed by "{", or
         // it throws at its own position.
         if (t.IdentifierValue == "t" || t.IdentifierValue == "f")
         {
            _type = DataType.Boolean;
            return;
         }
         // _Take runs only when the identifier is a version, because || stops at the first true
         // test, so the "{" is consumed only for documents.
         if (!_IsVersion(t) || _Take().Type != _TokenType.LCurly)
         {
            throw new ParseException("Unexpected " + t.ToString(), t.StartLine, t.StartOff);
         }
         _type = DataType.Document;
         _version = t.VersionValue;
         // Only version 1 is accepted, the same rule the binary reader applies.
         if (_version != 0x1)
         {
            throw new InvalidDocumentVersionException(_version);
         }
      }

      static bool _IsVersion (_Token t)
      {
         if (t.Type != _TokenType.Identifier)
         {
            return false;
         }
         // An identifier counts as a version exactly when reading its VersionValue does not throw
         // FormatException; other exceptions pass through.
         try
         {
            t.VersionValue.ToString();
            return true;
         }
         catch (FormatException)
         {
            return false;
         }
      }

      _Token _Take ()
      {
         _Token t;
         if (!_Peek(out t))
         {
            // End of input is an error when a token is required, while _Peek only reports it as
            // false, which _ReadElement uses to keep a final identifier as a value.
            throw new ParseException("Unexpected end of input", _line, _char);
         }
         // Clearing the flag makes the next _Peek lex a new token; a failed lex is cached as well,
         // so repeated peeks at the end do not read again.
         _havepeeked = false;
         return t;
      }

      bool _Peek (out _Token t)
      {
         if (!_havepeeked)
         {
            _peekedok = _Lex(out _peeked);
            _havepeeked = true;
         }
         t = _peeked;
         return _peekedok;
      }

      int _PeekChar ()
      {
         // -2 marks an empty buffer; -1 is StreamReader's end-of-stream value, so it is kept and
         // returned again until consumed.
         if (_next == -2)
         {
            _next = _r.Read();
         }
         return _next;
      }

      int _ReadChar ()
      {
         int c = _PeekChar();
         _next = -2;
         // A newline resets the column to 0 so the next character is column 1; end of input moves
         // neither counter.
         if (c == '\n')
         {
            ++_line;
            _char = 0;
         }
         else if (c != -1)
         {
            ++_char;
         }
         return c;
      }

      static bool _EndsWord (int c)
      {
         // Words also stop at braces and quotes, so "list{" lexes as the identifier list followed
         // by "{".
         return c == -1 || c == '{' || c == '}' || c == '"' || Char.IsWhiteSpace((char) c);
      }

      bool _Lex (out _Token t)
      {
         t = new _Token();
         while (_PeekChar() != -1 && Char.IsWhiteSpace((char) _PeekChar()))
         {
            _ReadChar();
         }
         t.StartLine = _line;
         // Columns are 1-based: _char counts characters consumed on the line, so a token at the
         // start of a line gets 1.
         t.StartOff = _char+1;
         int c = _ReadChar();
         if (c == -1)
         {
            return false;
         }
         if (c == '{')
         {
            t.Type = _TokenType.LCurly;
            return true;
         }
         if (c == '}')
         {
            t.Type = _TokenType.RCurly;
            return true;
         }
         StringBuilder b = new StringBuilder();
         if (c == '"')
         {
            while (true)
            {
               c = _ReadChar();
               // Strings must close on the same line; a raw newline or end of input is reported at
               // the string's start.
               if (c == -1 || c == '\n')
               {
                  throw new ParseException("Unterminated string", t.StartLine, t.StartOff);
               }
               if (c == '"')
               {
                  break;
               }
               if (c == '\\')
               {
                  c = _ReadChar();
                  switch (c)
                  {
                     case 'n': c = '\n'; break;
                     case 'r': c = '\r'; break;
                     case 't': c = '\t'; break;
                     case '\\': case '"': break;
                     // Only a backslash followed by n, r, t, backslash or quote is an escape;
                     // anything else, including end of input after a backslash, fails at the
                     // current position.
                     default: throw new ParseException("Invalid escape in string", _line, _char);
                  }
               }
               b.Append((char) c);
            }
            t.Type = _TokenType.String;
            t.StringValue = b.ToString();
            return true;
         }
         b.Append((char) c);
         while (!_EndsWord(_PeekChar()))
         {
            b.Append((char) _ReadChar());
         }
         string w = b.ToString();
         try
         {
            // The prefix must be followed directly by "{", since a space ends the word first; "0g
            // {" then fails as an invalid number.
            if ((w == "0g" || w == "0s" || w == "0b") && _PeekChar() == '{')
            {
               // A sooid's text may hold braces, so its value ends at a "}" before a space.
               _ReadChar();
               b.Length = 0;
               while (true)
               {
                  c = _ReadChar();
                  if (c == -1)
                  {
                     throw new ParseException("Unterminated " + w + "{", t.StartLine, t.StartOff);
                  }
                  // For example, 0s{a}b} ends at the second brace, because the first is followed
                  // by b.
                  if (c == '}' && (w != "0s" || _EndsWord(_PeekChar())))
                  {
                     break;
                  }
                  b.Append((char) c);
               }
               switch (w)
               {
                  // Malformed guid or base64 text throws FormatException, which the handler below
                  // turns into a ParseException at the token's start.
                  case "0g": t.Type = _TokenType.Guid; t.GuidValue = new Guid(b.ToString()); break;
                  case "0s": t.Type = _TokenType.Sooid; t.SooidValue = Sooid.Parse(b.ToString()); break;
                  default: t.Type = _TokenType.Base64Blob; t.Base64Value = System.Convert.FromBase64String(b.ToString()); break;
               }
               return true;
            }
            if (w.StartsWith("0x") || w.StartsWith("0X"))
            {
               ulong v = UInt64.Parse(w.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
               // More than 8 hex digits gives an Int64, counting leading zeros: 0x00000001 stays
               // Int32, while 0x000000001 becomes Int64. An empty digit string or more than 16
               // digits fails to parse.
               if (w.Length > 10)
               {
                  t.Type = _TokenType.Int64;
                  t.Int64Value = (long) v;
               }
               else
               {
                  t.Type = _TokenType.Int;
                  t.IntValue = (int) v;
               }
               return true;
            }
            if (Char.IsDigit(w[0]) || w[0] == '-' || w[0] == '+' || w == "NaN" || w == "Infinity")
            {
               if (w.IndexOfAny(new char[] { '.', 'e', 'E', 'N', 'I' }) != -1)
               {
                  t.Type = _TokenType.Double;
                  t.DoubleValue = System.Double.Parse(w, NumberStyles.Float, CultureInfo.InvariantCulture);
                  return true;
               }
               // Words that begin like a number but hold other letters, such as 12ab, fail here
               // and become ParseExceptions rather than identifiers.
               long v = System.Int64.Parse(w, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
               // Decimal integers take the smallest type that fits: 2147483647 is Int32, while
               // 2147483648 is Int64.
               if (v >= System.Int32.MinValue && v <= System.Int32.MaxValue)
               {
                  t.Type = _TokenType.Int;
                  t.IntValue = (int) v;
               }
               else
               {
                  t.Type = _TokenType.Int64;
                  t.Int64Value = v;
               }
               return true;
            }
         }
         catch (FormatException e)
         {
            throw new ParseException("Invalid value " + w + ": " + e.Message, t.StartLine, t.StartOff);
         }
         catch (OverflowException e)
         {
            throw new ParseException("Invalid value " + w + ": " + e.Message, t.StartLine, t.StartOff);
         }
         // Everything else, including names, t, f and versions, is returned as an identifier for
         // _ReadElement to classify.
         t.Type = _TokenType.Identifier;
         t.IdentifierValue = w;
         return true;
      }

      StreamReader _r;
      int _next = -2;
      int _line = 1;
      int _char;
      bool _havepeeked;
      bool _peekedok;
      _Token _peeked;
      /// <summary>
      /// The last value token, used by the getters and for the error position in Read.
      /// </summary>
      _Token _value;
      DataType _type = DataType.Root;
      string _name = "";
      /// <summary>
      /// Set only when a document header is read.
      /// </summary>
      uint _version;
      /// <summary>
      /// Starts at 1 to match the binary reader's single Root state, so mark depths mean the same
      /// in both readers.
      /// </summary>
      int _depth = 1;
      System.Collections.Generic.LinkedList<int> _marks = new System.Collections.Generic.LinkedList<int>();
      /// <summary>
      /// -1 until the first Mark.
      /// </summary>
      int _lastmark = -1;
   }
}
