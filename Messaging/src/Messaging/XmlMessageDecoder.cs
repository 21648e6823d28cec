/*
 * Turns an XML stream of messages back into IMessage objects, one per decode call. _Init checks
 * the root element; DecodeCommon then skips to the next message element, reads its type, request
 * id and final flag, and has MessageTypeManager create the message. DecodeIntoMessage walks its
 * child elements, uses the type attribute on each to parse the value and hand it to SetField, and
 * recurses into nested objects and messages. All calls share one reader, so each decode resumes
 * where the last one stopped; end of input returns null.
 */
using System;
using System.Xml;
using System.Globalization;
using System.IO;

namespace Messaging
{
    public class XmlMessageDecoder : IMessageDecoder
    {
        /// <summary>
        /// Single forward-only reader shared by every decode call; its position is all the state
        /// the decoder keeps.
        /// </summary>
        XmlTextReader _r;

        public XmlMessageDecoder(Stream s)
        {
            _r = new XmlTextReader(s);
            _Init();
        }

        public XmlMessageDecoder(Stream s, System.Text.Encoding e)
        {
            _r = new XmlTextReader(new StreamReader(s, e));
            _Init();
        }

        public XmlMessageDecoder(TextReader r)
        {
            _r = new XmlTextReader(r);
            _Init();
        }
        void _Init()
        {
            // A null resolver keeps the reader from fetching external DTDs or entities.
            _r.XmlResolver = null;

            // The very first node must be the messages element, so input that opens with an XML
            // declaration, comment or whitespace is refused.
            if (!_r.Read()) // messages
                throw new MessageFormatException();

            if (_r.Name != "messages")
                throw new MessageFormatException();
        }

        IMessage DecodeCommon(out int requestId, out bool isFinal)
        {
            isFinal = false;
            requestId = 0;
            bool ok;
            // Skips whitespace, text and the messages end tag; after the last message this reads
            // to the end of input and the method returns null.
            do
            {
                ok = _r.Read(); // eof false
            } while (ok && _r.NodeType != XmlNodeType.Element); // text possible

            if (!ok)
                return null; // EOF.

            if (_r.NodeType != XmlNodeType.Element)
                throw new MessageFormatException();
            if (_r.Name != "message")
            {
                MessagingDebug.WriteWarning("_r.Name != Message. Instead is: " + _r.Name);
                throw new MessageFormatException();
            }
            // A message is final unless nonfinal is exactly "true"; a missing requestid gives 0,
            // matching the writer, which leaves both out in the default case.
            isFinal = _r.GetAttribute("nonfinal") != "true";
            string s = _r.GetAttribute("requestid");
            requestId = s == null ? 0 : int.Parse(s);

            IMessage m = MessageTypeManager.GetInstance(_r.GetAttribute("type"));
            // For an unknown type, reads forward to this element's matching end tag at the same
            // depth and goes on with the next message (null only at end of input).
            if (m == null)
            {
                string name = _r.Name;
                int depth = _r.Depth;
                MessagingDebug.WriteError(string.Format("Invalid Type while decoding message: {0}", _r.GetAttribute("type")));
                while (_r.Read())
                {
                    if (_r.NodeType == XmlNodeType.EndElement && _r.Name == name && _r.Depth == depth)
                        break;
                }
                return DecodeCommon(out requestId, out isFinal);
            }

            DecodeIntoMessage(m);

            return m;
        }

        /// <summary>
        /// Reads the children of the current element into m until its end tag. Each child is typed
        /// by the first of these attributes it carries: object, messagetype, integer, real, binary,
        /// integer64, guid, sooid, boolean; one with none is a string. Fields m rejects with
        /// UnknownFieldException are dropped. Running out of input before the end tag throws
        /// MessageFormatException.
        /// </summary>
        void DecodeIntoMessage(IMessage m)
        {
            string name = _r.Name;
            // A self-closing element has no end tag to wait for, so there is nothing to read.
            if (_r.IsEmptyElement) // <foo />
                return;

            while (_r.Read())
            {
                if (_r.NodeType == XmlNodeType.Element)
                {
                    string arraytype = _r.GetAttribute("object");
                    if (arraytype != null)
                    {
                        IMessage ob = null;
                        try
                        {
                            // If the field is unknown or returns null, the element is skipped
                            // up to its end tag.
                            ob = m.MakeObjectField(_r.Name);
                        }
                        catch (UnknownFieldException) { }
                        // The object is filled in place by the recursive call and is never passed
                        // to SetField, unlike the messagetype branch.
                        if (ob != null)
                            DecodeIntoMessage(ob);
                        else if (!_r.IsEmptyElement)
                        {
                            string name5 = _r.Name;
                            int depth5 = _r.Depth;
                            // Depth is compared as well as name so a nested element of the same
                            // name does not end the skip early.
                            while (_r.Read() && !(_r.NodeType == XmlNodeType.EndElement && _r.Name == name5 && _r.Depth == depth5)) { }
                        }
                        continue;
                    }
                    arraytype = _r.GetAttribute("messagetype");
                    if (arraytype != null)
                    {
                        // An unknown type name skips the whole child element and goes on with the
                        // next sibling.
                        IMessage ob = MessageTypeManager.GetInstance(arraytype);
                        if (ob == null)
                        {
                            string name2 = _r.Name;
                            int depth = _r.Depth;
                            MessagingDebug.WriteError(string.Format("Invalid Type while decoding message: {0}", arraytype));
                            while (_r.Read())
                            {
                                if (_r.NodeType == XmlNodeType.EndElement && _r.Name == name2 && _r.Depth == depth)
                                    break;
                            }
                            continue;
                        }
                        else
                        {
                            // The name is taken before recursing, since DecodeIntoMessage leaves
                            // the reader on the child's end tag.
                            string name4 = _r.Name;
                            DecodeIntoMessage(ob);
                            try
                            {
                                m.SetField(name4, ob);
                            }
                            catch (UnknownFieldException)
                            {
                            }
                        }
                        continue;
                    }
                    arraytype = _r.GetAttribute("integer");
                    if (arraytype != null)
                    {
                        try
                        {
                            // Parsed in the invariant culture to match the writer; a malformed
                            // value throws FormatException out of the decode.
                            m.SetField(_r.Name, int.Parse(arraytype, CultureInfo.InvariantCulture));
                        }
                        catch (UnknownFieldException)
                        {
                        }
                        continue;
                    }
                    arraytype = _r.GetAttribute("real");
                    if (arraytype != null)
                    {
                        try
                        {
                            m.SetField(_r.Name, Double.Parse(arraytype, CultureInfo.InvariantCulture));
                        }
                        catch (UnknownFieldException)
                        {
                        }
                        continue;
                    }
                    arraytype = _r.GetAttribute("binary");
                    if (arraytype != null)
                    {
                        // The name is saved because reading the text node moves the reader off the
                        // element.
                        string name2 = _r.Name;
                        if (_r.IsEmptyElement)
                        {
                            try
                            {
                                m.SetField(_r.Name, new byte[] { });
                            }
                            catch (UnknownFieldException)
                            {
                            }
                            continue;
                        }
                        // Reads one node past the start tag: a text node is the base64 payload;
                        // anything else, such as the end tag of <x binary='true'></x>, gives an
                        // empty array.
                        if (_r.Read() && _r.NodeType == XmlNodeType.Text)
                        {
                            try
                            {
                                m.SetField(name2, Convert.FromBase64String(_r.Value));
                            }
                            catch (UnknownFieldException)
                            {
                            }
                            continue;
                        }
                        try
                        {
                            m.SetField(name2, new byte[] { });
                        }
                        catch (UnknownFieldException)
                        {
                        }
                        continue;
                    }
                    arraytype = _r.GetAttribute("integer64");
                    if (arraytype != null)
                    {
                        try
                        {
                            m.SetField(_r.Name, Int64.Parse(arraytype, CultureInfo.InvariantCulture));
                        }
                        catch (UnknownFieldException)
                        {
                        }
                        continue;
                    }
                    arraytype = _r.GetAttribute("guid");
                    if (arraytype != null)
                    {
                        try
                        {
                            // Accepts the formats Guid(string) parses, including the writer's
                            // default hyphenated form.
                            m.SetField(_r.Name, new Guid(arraytype));
                        }
                        catch (UnknownFieldException)
                        {
                        }
                        continue;
                    }
                    arraytype = _r.GetAttribute("sooid");
                    if (arraytype != null)
                    {
                        try
                        {
                            // Expects the type:datatype:data form Sooid.ToString writes, e.g.
                            // 1:0:abc for a string id.
                            m.SetField(_r.Name, System.Sooid.Parse(arraytype));
                        }
                        catch (UnknownFieldException)
                        {
                        }
                        continue;
                    }
                    arraytype = _r.GetAttribute("boolean");
                    if (arraytype != null)
                    {
                        try
                        {
                            // Boolean.Parse ignores case, so the writer's True and False read
                            // back.
                            m.SetField(_r.Name, Boolean.Parse(arraytype));
                        }
                        catch (UnknownFieldException)
                        {
                        }
                        continue;
                    }

                    // An element with none of the typed attributes is a string; an empty element,
                    // or one whose next node is not text, gives an empty string.
                    string name3 = _r.Name; // string
                    if (_r.IsEmptyElement)
                    {
                        try
                        {
                            m.SetField(_r.Name, "");
                        }
                        catch (UnknownFieldException)
                        {
                        }
                    }
                    else
                    {
                        if (_r.Read() && _r.NodeType == XmlNodeType.Text)
                        {
                            try
                            {
                                m.SetField(name3, _r.Value);
                            }
                            catch (UnknownFieldException)
                            {
                            }
                        }
                        else
                        {
                            try
                            {
                                m.SetField(name3, "");
                            }
                            catch (UnknownFieldException)
                            {
                            }
                        }
                    }
                }
                // Only the end tag with m's own element name stops the loop; end tags of the field
                // elements are passed over.
                if (_r.NodeType == XmlNodeType.EndElement && _r.Name == name)
                    return;
            }
            // The input ran out before m's end tag.
            throw new MessageFormatException();
        }

        public IMessage DecodeResponse(out int requestId, out bool isFinal)
        {
            return DecodeCommon(out requestId, out isFinal);
        }

        /// <summary>
        /// Same as DecodeResponse but drops the final flag.
        /// </summary>
        public IMessage DecodeRequest(out int requestId)
        {
            bool isFinal;
            return DecodeCommon(out requestId, out isFinal);
        }

        /// <summary>
        /// XmlMessageHelper.DecodeTextMessage uses this to read the first message of a string.
        /// </summary>
        public IMessage DecodeMessage()
        {
            bool isFinal;
            int requestId;
            return DecodeCommon(out requestId, out isFinal);
        }
    }
}
