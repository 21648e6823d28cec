/*
 * Exercises the messaging library end to end. WriteSample and CheckSample form a matched pair: one
 * writes a fixed FSE document and the other reads it back element by element, so binary, indented
 * text and compact text can each be checked against the same content. Sample builds a fresh
 * dynamic message each time it is called. That message is pushed through the FSE binary, FSE text,
 * XML and JSON codecs, and the results are compared through their log strings. Further tests run a
 * request with a streamed reply over a loopback TCP socket, check Sooid parsing and encoding, and
 * check the error paths of the decoders.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Messaging;
using Xunit;

namespace Tests
{
    /// <summary>A message type the type manager finds by name.</summary>
    public class Ping : DynamicMessage
    {
        /// <summary>
        /// Because the type name is set in the constructor, every Ping, including one nested as a
        /// field, is logged and encoded under "Ping".
        /// </summary>
        public Ping() { MessageTypeName = "Ping"; }
    }

    /// <summary>A message that knows only the field "a" and refuses the rest.</summary>
    public class Strict : IMessage
    {
        public int A;
        public string MessageTypeName => "Strict";
        public bool IsValid => true;
        public void Validate(string prefix) { }
        public void Serialize(IMessageWriter w) => w.WriteField("a", A);
        /// <summary>
        /// Any object field is refused here, so in ErrorPaths the "sub" object is expected to be
        /// skipped as a whole by the decoder.
        /// </summary>
        public IMessage MakeObjectField(string name) => throw new UnknownFieldException(name);
        public void SetField(string name, object value)
        {
            // Every name other than "a" throws UnknownFieldException, which the decoders in
            // ErrorPaths must skip rather than fail on.
            if (name != "a") throw new UnknownFieldException(name);
            // Unboxing cast: the decoded value must be a boxed int, or an InvalidCastException is
            // thrown.
            A = (int)value;
        }
    }

    public class MessagingTests
    {
        /// <summary>
        /// Fixed Guid shared by the FSE sample, the dynamic message and the Sooid tests, so that
        /// written and read values can be compared.
        /// </summary>
        static readonly Guid G = new Guid("0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0");
        /// <summary>
        /// Its text form "3:0:abc" and its encoded form are both checked in SooidParseAndEncode and
        /// in the text dump.
        /// </summary>
        static readonly Sooid S = new Sooid(3, "abc");

        /// <summary>
        /// Writes a list holding two unnamed Int32s, one element of each scalar type, and a nested
        /// list "inner". CheckSample expects exactly this order.
        /// </summary>
        static void WriteSample(FSE.IWriter w)
        {
            w.WriteBeginElementList("list");
            w.WriteInt32("", 1);
            w.WriteInt32("", 2);
            w.WriteInt32("i", -5);
            w.WriteString("s", "a\"b\\c\nd");
            w.WriteBoolean("b", true);
            w.WriteDouble("d", 1.25);
            w.WriteGuid("g", G);
            w.WriteInt64("l", 5L);
            w.WriteByteStream("bytes", new byte[] { 1, 2, 3 });
            w.WriteSooid("o", S);
            w.WriteBeginElementList("inner");
            w.WriteInt32("i", 7);
            w.WriteEndElementList();
            w.WriteEndElementList();
            // Three ends for two begins: the third end closes the top level, which CheckSample
            // reads first as the Document element and finally as the last EndOfElementList.
            w.WriteEndElementList();
            // Flushed so that callers can take ms.ToArray() straight after this call returns.
            w.Flush();
        }

        /// <summary>
        /// Every Read advances one element and must return true until the end; each typed property
        /// is read only after the element it belongs to has been reached.
        /// </summary>
        static void CheckSample(FSE.IReader r)
        {
            Assert.True(r.Read());
            Assert.Equal(FSE.DataType.Document, r.DataType);
            Assert.Equal(1u, r.DocumentVersion);
            Assert.True(r.Read());
            Assert.Equal(FSE.DataType.ElementList, r.DataType);
            Assert.Equal("list", r.Name);
            // Unnamed elements, the second one named from the MRU table in binary.
            Assert.True(r.Read()); Assert.Equal(("", 1), (r.Name, r.Int32));
            Assert.True(r.Read()); Assert.Equal(("", 2), (r.Name, r.Int32));
            Assert.True(r.Read()); Assert.Equal(("i", -5), (r.Name, r.Int32));
            Assert.True(r.Read()); Assert.Equal("a\"b\\c\nd", r.String);
            Assert.True(r.Read()); Assert.Equal(FSE.DataType.Boolean, r.DataType); Assert.True(r.Boolean);
            Assert.True(r.Read()); Assert.Equal(1.25, r.Double);
            Assert.True(r.Read()); Assert.Equal(G, r.Guid);
            Assert.True(r.Read()); Assert.Equal(FSE.DataType.Int64, r.DataType); Assert.Equal(5L, r.Int64);
            Assert.True(r.Read()); Assert.Equal(new byte[] { 1, 2, 3 }, r.Bytes);
            Assert.True(r.Read()); Assert.Equal(S, r.Sooid);
            Assert.True(r.Read()); Assert.Equal("inner", r.Name);
            // Skip passes over the whole "inner" list, its end included, so the next Read lands on
            // the end of "list" and never on "i 7".
            Assert.True(r.Skip());
            Assert.True(r.Read()); Assert.Equal(FSE.DataType.EndOfElementList, r.DataType);
            Assert.True(r.Read()); Assert.Equal(FSE.DataType.EndOfElementList, r.DataType);
            // After the document's own end there is nothing left, so Read returns false.
            Assert.False(r.Read());
        }

        [Fact]
        public void FseBinaryRoundTripAndTextDump()
        {
            var ms = new MemoryStream();
            WriteSample(new FSE.BinaryWriter(ms));
            // Each reader gets a new stream over a copy of the bytes, so it starts at position 0
            // whatever the writer stream's position is.
            CheckSample(new FSE.BinaryReader(new MemoryStream(ms.ToArray())));

            var text = new MemoryStream();
            FSE.FseBinaryToText.Convert(new MemoryStream(ms.ToArray()), text);
            string dump = Encoding.UTF8.GetString(text.ToArray());
            // The dump shows unnamed elements by value alone, Int32 -5 as its two's complement
            // 0xFFFFFFFB, the boolean as "t", and each level indented three more spaces.
            Assert.StartsWith("V1 {\n   list {\n      0x1\n      0x2\n      i 0xFFFFFFFB\n      s \"a\"b\\c\\nd\"\n      b t\n", dump);
            // Bytes 1, 2, 3 appear in Base64 as "AQID", and the Sooid appears as 0s{3:0:abc}.
            Assert.Contains("\n      bytes AQID\n      o 0s{3:0:abc}\n      inner {\n         i 0x7\n      }\n   }\n}\n", dump);

            // A boolean's length counts no payload: 4 bytes less than an Int32's of the same name.
            static byte Length(Action<FSE.BinaryWriter> write)
            {
                var ms = new MemoryStream();
                var w = new FSE.BinaryWriter(ms, false);
                write(w);
                w.Flush();
                // Only the first byte is returned; the comparison below takes it as the element's
                // length, which fits in one byte for these short names.
                return ms.ToArray()[0];
            }
            // If an Int32 named "b" gives a first byte of L, the boolean with the same name must
            // give L - 4.
            Assert.Equal(Length(w => w.WriteInt32("b", 1)) - 4, Length(w => w.WriteBoolean("b", true)));
        }

        [Fact]
        public void FseTextRoundTripIndentedAndCompact()
        {
            var ms = new MemoryStream();
            WriteSample(new FSE.TextWriter(ms));
            string text = Encoding.UTF8.GetString(ms.ToArray());
            // Indented text output starts exactly like FseBinaryToText's dump of the binary form.
            Assert.StartsWith("V1 {\n   list {\n      0x1\n      0x2\n      i 0xFFFFFFFB\n", text);
            CheckSample(new FSE.TextReader(new MemoryStream(ms.ToArray())));

            // Transcoding binary to compact text gives the same document on one line.
            var bin = new MemoryStream();
            WriteSample(new FSE.BinaryWriter(bin));
            var compact = new MemoryStream();
            // Reads the binary document and writes each element straight to a compact TextWriter,
            // with no intermediate model.
            FSE.Utils.Transcode(new FSE.BinaryReader(new MemoryStream(bin.ToArray())), new FSE.TextWriter(compact, FSE.TextWriterOptions.Compact));
            // The trailing newline is trimmed so that Split gives one entry when the whole
            // document sits on a single line.
            Assert.Single(Encoding.UTF8.GetString(compact.ToArray()).Trim('\n').Split('\n'));
            CheckSample(new FSE.TextReader(new MemoryStream(compact.ToArray())));
        }

        /// <summary>
        /// Builds a list called name that holds one Int32 element, also called name, with value 1,
        /// using the single WriteElement call with its sequence of types and values.
        /// </summary>
        static byte[] FseList(string name)
        {
            var ms = new MemoryStream();
            var w = new FSE.BinaryWriter(ms);
            w.WriteElement(FSE.DataType.ElementList, name, FSE.DataType.Int32, name, 1, FSE.DataType.EndOfElementList);
            w.Flush();
            return ms.ToArray();
        }

        [Fact]
        public void FseBinaryNonAsciiNames()
        {
            var m = new Ping();
            m.SetField("lautstärke", 20);
            m.SetField("n", 1);
            // Logging after the binary round trip shows the non-ASCII field name unchanged and its
            // value intact.
            Assert.Equal("Ping{lautstärke=20, n=1}", StringMessageWriter.MessageToStringForLog(FSEMessageHelper.DecodeBinaryMessage(FSEMessageHelper.EncodeBinaryMessage(m))));
            // Name and element lengths count UTF-8 bytes: "ä" (C3 A4) is written as "ab" is.
            Assert.Equal(FseList("ab"), FseList("ä").Select(b => b == 0xC3 ? (byte)'a' : b == 0xA4 ? (byte)'b' : b));
        }

        /// <summary>
        /// Returns a new message on every call, so each codec in the test encodes an untouched
        /// copy.
        /// </summary>
        static DynamicMessage Sample()
        {
            var m = new Ping();
            m.SetField("n", 42);
            // The expected log string holds both n=42 and n=43, so setting a name twice adds a
            // second field instead of replacing the first.
            m.SetField("n", 43);
            // The characters '<', '>' and '&' test escaping in the XML and JSON forms.
            m.SetField("s", "x<y>&z");
            m.SetField("d", 0.5);
            // 1L << 40 is 1099511627776, too large for an Int32, so this field must travel as an
            // Int64.
            m.SetField("l", 1L << 40);
            m.SetField("b", false);
            m.SetField("bytes", new byte[] { 9, 8 });
            m.SetField("g", G);
            m.SetField("o", S);
            // MakeObjectField returns the new sub-object, which is logged as obj={k="v"}.
            m.MakeObjectField("obj").SetField("k", "v");
            var nested = new Ping();
            nested.SetField("q", 1);
            m.SetField("msg", nested);
            return m;
        }

        [Fact]
        public void DynamicMessageThroughFseXmlAndJson()
        {
            string expected = StringMessageWriter.MessageToStringForLog(Sample());
            // Bytes 9 and 8 show in Base64 as "CQg=". The nested Ping is logged with its type
            // name, the sub-object without one.
            Assert.Equal("Ping{n=42, n=43, s=\"x<y>&z\", d=0.5, l=1099511627776, b=false, bytes=CQg=, g=" + G + ", o=3:0:abc, obj={k=\"v\"}, msg=Ping{q=1}}", expected);

            var fromBinary = FSEMessageHelper.DecodeBinaryMessage(FSEMessageHelper.EncodeBinaryMessage(Sample()));
            Assert.Equal(expected, StringMessageWriter.MessageToStringForLog(fromBinary));
            var fromText = FSEMessageHelper.DecodeTextMessage(FSEMessageHelper.EncodeCompactTextMessage(Sample()));
            Assert.Equal(expected, StringMessageWriter.MessageToStringForLog(fromText));
            Assert.Equal(expected, StringMessageWriter.MessageToStringForLog(FSEMessageHelper.DecodeTextMessage(FSEMessageHelper.EncodeTextMessage(Sample()))));
            var fromXml = XmlMessageHelper.DecodeTextMessage(XmlMessageHelper.EncodeTextMessage(Sample()));
            Assert.Equal(expected, StringMessageWriter.MessageToStringForLog(fromXml));
            // XML written under another culture reads the same here, numbers at full precision.
            var numbers = new Ping();
            // 0.1 + 0.2 is 0.30000000000000004 in double, so it only compares equal after decoding
            // if it was written at full precision.
            numbers.SetField("d", 0.1 + 0.2);
            numbers.SetField("n", -5);
            var culture = CultureInfo.CurrentCulture;
            // sv-SE writes decimals with a comma, so the XML must not depend on the current
            // culture for numbers.
            CultureInfo.CurrentCulture = new CultureInfo("sv-SE");
            string xml = XmlMessageHelper.EncodeTextMessage(numbers);
            // The culture is restored before decoding, so writing under sv-SE and reading under
            // the original culture is what is compared.
            CultureInfo.CurrentCulture = culture;
            Assert.Equal(StringMessageWriter.MessageToStringForLog(numbers), StringMessageWriter.MessageToStringForLog(XmlMessageHelper.DecodeTextMessage(xml)));

            var json = new StringWriter();
            // The encoder writes a JSON array, one element per Encode call. Close is needed before
            // parsing so that the array is complete.
            var enc = new JsonMessageEncoder(json);
            enc.EncodeMessage(Sample());
            enc.EncodeResponse(new Ping(), false, 7);
            enc.Close();
            using var doc = JsonDocument.Parse(json.ToString());
            // The property name joins "message:" with the type name, and a nested message field
            // joins the field name with its type, as in "msg:Ping".
            var first = doc.RootElement[0].GetProperty("message:Ping");
            Assert.Equal("x<y>&z", first.GetProperty("s").GetString());
            Assert.Equal("v", first.GetProperty("obj").GetProperty("k").GetString());
            Assert.Equal(1, first.GetProperty("msg:Ping").GetProperty("q").GetInt32());
            // The response, the second array element, carries the final flag and the request id
            // passed to EncodeResponse.
            Assert.False(doc.RootElement[1].GetProperty("isfinal").GetBoolean());
            Assert.Equal(7, doc.RootElement[1].GetProperty("requestid").GetInt32());
        }

        [Fact]
        public void MessageClientRequestAndStreamedReply()
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint for the
            // client.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Server side: decodes one request, replies with a non-final part and then a final
            // echo under the same id, and then sends a message tied to no request.
            var server = new Thread(() =>
            {
                using var s = listener.AcceptTcpClient().GetStream();
                var dec = new FSEMessageDecoder(new FSE.BinaryReader(s));
                var enc = new FSEMessageEncoder(new FSE.BinaryWriter(s));
                IMessage req = dec.DecodeRequest(out int id);
                var part = new Ping(); part.SetField("part", 1);
                // Sending the request's id lets the client route this part to the SendRequest
                // callback rather than to UnhandledMessage.
                enc.EncodeResponse(part, false, id);
                var last = new Ping(); last.SetField("echo", req is Ping ? 1 : 0);
                enc.EncodeResponse(last, true, id);
                var push = new Ping(); push.SetField("push", 1);
                // Encoded with no request id, so the client raises UnhandledMessage for it.
                enc.EncodeMessage(push);
                // After Close, the using disposes the stream and the connection ends, which is
                // what lets DispatchMessages on the client return.
                enc.Close();
            });
            server.Start();
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            var cs = client.GetStream();
            // The decoder and the encoder share one NetworkStream, which carries both directions.
            var mc = new MessageClient(new FSEMessageDecoder(new FSE.BinaryReader(cs)), new FSEMessageEncoder(new FSE.BinaryWriter(cs)));
            var got = new StringBuilder();
            mc.UnhandledMessage += (m, fin) => got.Append("unhandled " + StringMessageWriter.MessageToStringForLog(m) + ";");
            // The same callback receives the partial and the final reply; fin tells them apart in
            // the log.
            mc.SendRequest(new Ping(), (m, fin) => got.Append(fin + " " + StringMessageWriter.MessageToStringForLog(m) + ";"));
            mc.DispatchMessages();
            mc.Dispose();
            server.Join();
            listener.Stop();
            // The order proves that the parts arrive in sequence with their final flags and that
            // the message with no request id comes last, unhandled.
            Assert.Equal("False Ping{part=1};True Ping{echo=1};unhandled Ping{push=1};", got.ToString());
        }

        [Fact]
        public void SooidParseAndEncode()
        {
            var g = new Sooid(7, G);
            // Round trips through both the readable form and the encoded form, here for a Sooid
            // built from a Guid.
            Assert.Equal(g, Sooid.Parse(g.ToString()));
            Assert.Equal(g, Sooid.Decode(g.Encode()));
            Assert.Equal("0300616263", S.Encode());
            Assert.Equal(S, Sooid.Parse("3:0:abc"));
            // An encoded string that does not decode to a Sooid throws FormatException.
            Assert.Throws<FormatException>(() => Sooid.Decode("0A"));
        }

        [Fact]
        public void ErrorPaths()
        {
            // The bad value sits on the third text line, "  n 0xZZ". Counting from 1, 'n' is
            // character 3 and "0xZZ" starts at character 5, the position reported.
            var e = Assert.Throws<FSE.ParseException>(() => FSEMessageHelper.DecodeTextMessage("V1 {\n Ping {\n  n 0xZZ\n }\n}\n"));
            Assert.Equal((3, 5), (e.Line, e.Character));
            Assert.Contains("at line 3 character 5", e.Message);
            // An unterminated string and a document that ends before its lists close are both
            // parse errors.
            Assert.Throws<FSE.ParseException>(() => FSEMessageHelper.DecodeTextMessage("V1 {\n Ping {\n  s \"open\n"));
            Assert.Throws<FSE.ParseException>(() => FSEMessageHelper.DecodeTextMessage("V1 {\n Ping {\n"));

            // Binary and text readers both throw InvalidDocumentVersionException for a version
            // they do not accept; the text case is V2.
            Assert.Throws<FSE.InvalidDocumentVersionException>(() => new FSE.BinaryReader(new MemoryStream(new byte[] { 0, 0, 0, 2 })).Read());
            Assert.Throws<FSE.InvalidDocumentVersionException>(() => FSEMessageHelper.DecodeTextMessage("V2 {\n}\n"));

            // A root element other than the messages list is rejected.
            Assert.Throws<MessageFormatException>(() => XmlMessageHelper.DecodeTextMessage("<other/>"));
            // A message of unknown type is skipped, in XML as in FSE.
            Assert.Equal("Ping", XmlMessageHelper.DecodeTextMessage("<messages><message type='Nope'><a integer='1'/></message><message type='Ping'/></messages>").MessageTypeName);
            Assert.Equal("Ping", FSEMessageHelper.DecodeTextMessage("V1 {\n Nope {\n  a 0x1\n }\n Ping {\n }\n}\n").MessageTypeName);
            // Inside the messages list, an element that is not a message is rejected rather than
            // skipped.
            Assert.Throws<MessageFormatException>(() => XmlMessageHelper.DecodeTextMessage("<messages><other/></messages>"));

            // Fields the message refuses with UnknownFieldException are skipped, the rest decoded.
            var strict = new Ping { MessageTypeName = "Strict" };
            // With the type name "Strict", decoding builds a Strict. Field "x" and object "sub"
            // are refused, leaving only a=5.
            strict.SetField("x", 1);
            strict.SetField("a", 5);
            strict.MakeObjectField("sub").SetField("a", 6);
            Assert.Equal(5, ((Strict)FSEMessageHelper.DecodeBinaryMessage(FSEMessageHelper.EncodeBinaryMessage(strict))).A);
            Assert.Equal(5, ((Strict)XmlMessageHelper.DecodeTextMessage(XmlMessageHelper.EncodeTextMessage(strict))).A);
        }
    }
}
