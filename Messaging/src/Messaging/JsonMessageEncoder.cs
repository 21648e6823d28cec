/*
 * Writes messages as one JSON array: the constructor opens it, Close ends it, and each Encode call
 * adds one object. That object's key is "message:" plus the type name, holding the serialized
 * fields, sometimes followed by isfinal and requestid. _first puts a comma before every element
 * except the first. For example, EncodeMessage for types A then B gives [{ "message:A": ... }, {
 * "message:B": ... }].
 */
using System.IO;

namespace Messaging {
	public class JsonMessageEncoder: IMessageEncoder {
		private JsonMessageWriter _w;
		private bool _first = true;

		public JsonMessageEncoder(Stream s): this(new StreamWriter(s)) {
		}

		public JsonMessageEncoder(Stream s, System.Text.Encoding e): this(new StreamWriter(s, e)) {
		}

		public JsonMessageEncoder(TextWriter w) {
			_w = new JsonMessageWriter(w);
			_w.Write("[");
		}

		public void EncodeResponse(IMessage m, bool isFinal, int requestId) {
			if(!_first) _w.Write(", ");
			_first = false;
			_w.Write("{ \"message:"+m.MessageTypeName+"\": ");
			m.Serialize(_w);
			_w.FlushMessage();
			_w.Write(", \"isfinal\": "+(isFinal?"true":"false"));
			if(requestId != 0) {
				_w.Write(", \"requestid\": "+requestId.ToString());
			}
			_w.Write("}");
			_w.Flush();
		}

		public void EncodeRequest(IMessage m, int requestId) {
			if(!_first) _w.Write(", ");
			_first = false;
			_w.Write("{ \"message:"+m.MessageTypeName+"\": ");
			m.Serialize(_w);
			_w.FlushMessage();
			if(requestId != 0) {
				_w.Write(", \"requestid\": "+requestId.ToString());
			}
			_w.Write("}");
			_w.Flush();
		}

		public void EncodeMessage(IMessage m) {
			if(!_first) _w.Write(", ");
			_first = false;
			_w.Write("{ \"message:"+m.MessageTypeName+"\": ");
			m.Serialize(_w);
			_w.FlushMessage();
			_w.Write("}");
			_w.Flush();
		}

		public void Close() {
			_w.Write("]\n");
			_w.Close();
		}
	}
}
