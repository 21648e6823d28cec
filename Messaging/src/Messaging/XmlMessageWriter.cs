/*
 * Writes messages as XML in the shape XmlMessageDecoder reads: one messages root opened by the
 * constructor and closed by Close, with a message element around each message between BeginMessage
 * and EndMessage. Each WriteField emits one child element whose attribute names its type and holds
 * its value, except strings, which become escaped text, and binary, which becomes base64 text.
 * WriteObject and WriteMessage wrap a nested message and call its Serialize, which writes back
 * into this writer.
 */
using System;
using System.Text;
using System.Globalization;
using System.Xml;
using System.IO;

namespace Messaging
{
    public class XmlMessageWriter : IMessageWriter
    {
        XmlTextWriter _xw;

        /// <summary>
        /// nonfinal and requestid are only written when they differ from the decoder's defaults,
        /// final and 0.
        /// </summary>
        internal void BeginMessage(string typename, bool isFinal, int requestId)
        {
            _xw.WriteStartElement("message");
            _xw.WriteAttributeString("type", typename.ToString());
            if (!isFinal)
                _xw.WriteAttributeString("nonfinal", "true");
            if (requestId != 0)
                _xw.WriteAttributeString("requestid", requestId.ToString());
        }

        public void BeginArray(string name)
        {

        }

        public void EndArray(string name)
        {

        }

        /// <summary>
        /// Ends the messages root opened by the constructor, so it must come after the last
        /// EndMessage; closing the XmlTextWriter also closes the underlying stream or writer.
        /// </summary>
        public void Close()
        {
            _xw.WriteEndElement();
            _xw.Close();
        }

        internal void EndMessage()
        {
            // Flushes so each completed message reaches the stream at once.
            _xw.WriteEndElement();
            _xw.Flush();
        }

        public XmlMessageWriter(Stream s)
        {
            _xw = new XmlTextWriter(s, Encoding.UTF8);
            _xw.QuoteChar = '\'';

            _xw.WriteStartElement("messages");
        }
        public XmlMessageWriter(Stream s, Encoding e)
        {
            _xw = new XmlTextWriter(s, e);
            _xw.QuoteChar = '\'';

            _xw.WriteStartElement("messages");
        }

        public XmlMessageWriter(TextWriter w)
        {
            _xw = new XmlTextWriter(w);
            _xw.QuoteChar = '\'';

            _xw.WriteStartElement("messages");
        }

        public void WriteField(string name, int value)
        {
            _xw.WriteStartElement(name);
            _xw.WriteAttributeString("integer", value.ToString(CultureInfo.InvariantCulture));
            _xw.WriteEndElement();
        }

        /// <summary>
        /// Turns every character but ASCII letters, digits and whitespace into a numeric reference:
        /// "a&lt;b" gives "a&amp;#60;b", and a surrogate pair becomes one reference to its code
        /// point, e.g. U+1F600 gives "&amp;#128512;". A lone surrogate is written as its own code
        /// unit.
        /// </summary>
        static string fix(string s)
        {
            StringBuilder r = new StringBuilder();

            string fixme = s;
            for (int i = 0; i < fixme.Length; i++)
            {
                char c = fixme[i];
                if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || Char.IsWhiteSpace(c) || c >= '0' && c <= '9')
                {
                    r.Append(c);
                }
                else
                {
                    r.Append("&#");
                    if (Char.IsHighSurrogate(c) && i + 1 < fixme.Length && Char.IsLowSurrogate(fixme[i + 1]))
                        r.Append(Char.ConvertToUtf32(c, fixme[++i]));
                    else
                        r.Append((int)c);
                    r.Append(";");
                }
            }
            return r.ToString();
        }

        private static void _WriteElementString(XmlWriter xw, string name, string val)
        {
            xw.WriteStartElement(name);
            // WriteRaw keeps the references from fix as they are; WriteString would escape the
            // ampersands again.
            xw.WriteRaw(fix(val));
            xw.WriteEndElement();
        }
        public void WriteField(string name, string value)
        {
            _WriteElementString(_xw, name, value);
        }

        public void WriteField(string name, double value)
        {
            _xw.WriteStartElement(name);
            // Written and read in the invariant culture, in its round-trip form.
            _xw.WriteAttributeString("real", value.ToString("R", CultureInfo.InvariantCulture));
            _xw.WriteEndElement();
        }

        public void WriteField(string name, byte[] value)
        {
            _xw.WriteStartElement(name);
            _xw.WriteAttributeString("binary", "true");
            // An empty array gives no text, and the decoder reads such an element back as an empty
            // byte array.
            _xw.WriteString(Convert.ToBase64String(value));
            _xw.WriteEndElement();
        }

        public void WriteField(string name, bool value)
        {
            _xw.WriteStartElement(name);
            // bool.ToString writes True or False, which Boolean.Parse in the decoder accepts in
            // any case.
            _xw.WriteAttributeString("boolean", value.ToString());
            _xw.WriteEndElement();
        }

        public void WriteField(string name, System.Sooid value)
        {
            _xw.WriteStartElement(name);
            _xw.WriteAttributeString("sooid", value.ToString());
            _xw.WriteEndElement();
        }

        public void WriteField(string name, Guid value)
        {
            _xw.WriteStartElement(name);
            _xw.WriteAttributeString("guid", value.ToString());
            _xw.WriteEndElement();
        }

        public void WriteField(string name, long value)
        {
            _xw.WriteStartElement(name);
            _xw.WriteAttributeString("integer64", value.ToString(CultureInfo.InvariantCulture));
            _xw.WriteEndElement();
        }

        public void WriteObject(string name, IMessage value)
        {
            _xw.WriteStartElement(name);
            _xw.WriteAttributeString("object", "true");
            // The nested message writes its fields as children of this element through this same
            // writer.
            value.Serialize(this);
            _xw.WriteEndElement();
        }

        public void WriteMessage(string name, IMessage value)
        {
            _xw.WriteStartElement(name);
            // messagetype carries the type name so the decoder can create the right message before
            // filling it.
            _xw.WriteAttributeString("messagetype", value.MessageTypeName);
            value.Serialize(this);
            _xw.WriteEndElement();
        }
    }
}
