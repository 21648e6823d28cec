/*
 * Turns IMessage.Serialize calls into FSE writer calls, and provides static helpers that encode
 * and decode binary or text FSE through byte arrays, strings and streams. A message becomes an
 * element list named by its type name. The list starts with the optional __nonFinal and
 * __requestId entries that FSEMessageDecoder reads back, followed by one entry per field. Nested
 * values become nested element lists: WriteMessage appends :TypeName to the list name so the
 * decoder can create the right type, while WriteObject does not.
 */
using System;
using System.IO;

namespace Messaging {

	public class FSEMessageWriter: IMessageWriter {

		private FSE.IWriter _w;

		public FSEMessageWriter(FSE.IWriter w) {
			_w = w;
		}

		/// <summary>
		/// Must be paired with EndMessage around Serialize. The default values (final true, request
		/// id 0) are not written at all, so a plain message holds only its fields.
		/// </summary>
		internal void BeginMessage(string typename, bool isFinal, int requestId) {
			_w.WriteBeginElementList(typename);
			if(!isFinal) {
				_w.WriteBoolean("__nonFinal", true);
			}
			if(requestId != 0) {
				_w.WriteInt32("__requestId", requestId);
			}
		}

		/// <summary>
		/// Array boundaries leave no mark in the FSE output.
		/// </summary>
		public void BeginArray(string name) {
		}

		public void EndArray(string name) {
		}

		/// <summary>
		/// Writes one more end-of-list than any message opened, flushes, and closes the FSE writer,
		/// so nothing can be written afterwards.
		/// </summary>
		public void Close() {
			_w.WriteEndElementList();
			_w.Flush();
			_w.Close();
		}

		/// <summary>
		/// Flushes after every message rather than only at Close.
		/// </summary>
		internal void EndMessage() {
			_w.WriteEndElementList();
			_w.Flush();
		}

		public void WriteField(string name, int value) {
			_w.WriteInt32(name, value);
		}

		public void WriteField(string name, string value) {
			_w.WriteString(name, value);
		}

		public void WriteField(string name, double value) {
			_w.WriteDouble(name, value);
		}

		public void WriteField(string name, byte[] value) {
			_w.WriteByteStream(name, value);
		}

		public void WriteField(string name, bool value) {
			_w.WriteBoolean(name, value);
		}

		public void WriteField(string name, Sooid value) {
			_w.WriteSooid(name, value);
		}

		public void WriteField(string name, Guid value) {
			_w.WriteGuid(name, value);
		}

		public void WriteField(string name, long value) {
			_w.WriteInt64(name, value);
		}

		public void WriteObject(string name, IMessage value) {
			_w.WriteBeginElementList(name);
			value.Serialize(this);
			_w.WriteEndElementList();
		}

		public void WriteMessage(string name, IMessage value) {
			// For example, field "child" holding a message of type "Foo" is written as the list
			// "child:Foo".
			_w.WriteBeginElementList(name+":"+value.MessageTypeName);
			value.Serialize(this);
			_w.WriteEndElementList();
		}
	}

	/// <summary>
	/// Each Encode helper writes one message, then one extra end-of-list as FSEMessageWriter.Close
	/// does, but leaves the writer open. Each Decode helper returns only the first decodable
	/// message, or null.
	/// </summary>
	public static class FSEMessageHelper {

		public static IMessage DecodeBinaryMessage(byte[] s) {
			FSEMessageDecoder fmd = new FSEMessageDecoder(new FSE.BinaryReader(new MemoryStream(s)));
			return fmd.DecodeMessage();
		}

		public static byte[] EncodeBinaryMessage(IMessage m) {
			MemoryStream ms = new MemoryStream();
			FSE.BinaryWriter bw = new FSE.BinaryWriter(ms);
			FSEMessageEncoder fme = new FSEMessageEncoder(bw);
			fme.EncodeMessage(m);
			bw.WriteEndElementList();
			return ms.ToArray();
		}


		public static IMessage DecodeBinaryMessage(Stream s) {
			FSEMessageDecoder fmd = new FSEMessageDecoder(new FSE.BinaryReader(s));
			return fmd.DecodeMessage();
		}

		public static void EncodeBinaryMessageToStream(IMessage m, Stream s) {
			byte[] b = EncodeBinaryMessage(m);
			s.Write(b, 0, b.Length);
		}

		/// <summary>
		/// p is null both when nothing was decoded and when the decoded message is not a T.
		/// </summary>
		public static void DecodeBinaryMessage<T>(out T p, Stream stream) where T:class, IMessage {
			IMessage m = DecodeBinaryMessage(stream);
			p = m as T;
		}


		public static IMessage DecodeTextMessage(string s) {
			// Text is turned into UTF-8 bytes for the reader, and the text encoders decode their
			// output with UTF-8, so text round trips use one encoding.
			FSEMessageDecoder fmd = new FSEMessageDecoder(new FSE.TextReader(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(s))));
			return fmd.DecodeMessage();
		}

		public static string EncodeCompactTextMessage(IMessage m) {
			MemoryStream ms = new MemoryStream();
			FSE.TextWriter bw = new FSE.TextWriter(ms, FSE.TextWriterOptions.Compact);
			FSEMessageEncoder fme = new FSEMessageEncoder(bw);
			fme.EncodeMessage(m);
			bw.WriteEndElementList();
			return System.Text.Encoding.UTF8.GetString(ms.ToArray());
		}


		public static string EncodeTextMessage(IMessage m) {
			MemoryStream ms = new MemoryStream();
			FSE.TextWriter bw = new FSE.TextWriter(ms);
			FSEMessageEncoder fme = new FSEMessageEncoder(bw);
			fme.EncodeMessage(m);
			bw.WriteEndElementList();
			return System.Text.Encoding.UTF8.GetString(ms.ToArray());
		}


		public static IMessage DecodeTextMessage(Stream s) {
			FSEMessageDecoder fmd = new FSEMessageDecoder(new FSE.TextReader(s));
			return fmd.DecodeMessage();
		}

		public static void EncodeTextMessageToStream(IMessage m, Stream s) {
			byte[] b = System.Text.Encoding.UTF8.GetBytes(EncodeTextMessage(m));
			s.Write(b, 0, b.Length);
		}

		public static void DecodeTextMessage<T>(out T p, Stream stream) where T:class, IMessage {
			IMessage m = DecodeTextMessage(stream);
			p = m as T;
		}

	}
}
