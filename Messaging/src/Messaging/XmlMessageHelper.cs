using Messaging;
using System.IO;

namespace Messaging
{
    /// <summary>
    /// Static TextTag Helper class.
    /// </summary>
    public static class XmlMessageHelper
    {

        /// <summary>
        /// Decode a Text Message.
        /// </summary>
        /// <param name="s">The string in textual form.</param>
        /// <returns>An IMessage.</returns>
        public static IMessage DecodeTextMessage(string s)
        {
            // Decodes only the first message in s. Returns null if s holds a root element with no
            // message.
            XmlMessageDecoder r = new XmlMessageDecoder(new StringReader(s));
            return r.DecodeMessage();
        }

        /// <summary>
        /// Encode a Text Message.
        /// </summary>
        /// <param name="m">The message to turn into textual form.</param>
        /// <returns>A string.</returns>
        public static string EncodeTextMessage(IMessage m)
        {
            StringWriter writer = new StringWriter();
            XmlMessageEncoder encoder = new XmlMessageEncoder(writer);
            encoder.EncodeMessage(m);
            // Close writes the root end tag. The string must be taken after this call to be
            // well-formed.
            encoder.Close();
            return writer.ToString();
        }
    }
}
