using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Messaging {
	/// <summary>
	/// Writes a message's fields as a JSON object: it opens at the first field (or at FlushMessage
	/// when there is none) and FlushMessage closes it. Nested objects are "name": {...}, nested
	/// typed messages "name:Type": {...} like the encoder's "message:Type", arrays "name": [...].
	/// Bytes are base64 strings; Guid and Sooid their text forms.
	/// </summary>
	public class JsonMessageWriter: IMessageWriter {
		private TextWriter _w;
		// One entry per open object or array: whether it is an array, and whether it has an element.
		private Stack<bool[]> _open = new Stack<bool[]>();

		public JsonMessageWriter(TextWriter w) {
			_w = w;
		}

		public void Write(string s) {
			_w.Write(s);
		}

		public void FlushMessage() {
			if(_open.Count == 0) _w.Write("{}");
			while(_open.Count != 0) {
				_w.Write(_open.Pop()[0] ? "]" : "}");
			}
		}

		public void Flush() {
			_w.Flush();
		}

		public void Close() {
			_w.Close();
		}

		private void _Name(string name) {
			if(_open.Count == 0) {
				_w.Write("{");
				_open.Push(new bool[] {false, false});
			}
			bool[] top = _open.Peek();
			if(top[1]) _w.Write(", ");
			top[1] = true;
			// Array elements carry no name.
			if(!top[0]) _w.Write(_Quote(name) + ": ");
		}

		private static string _Quote(string s) {
			StringBuilder b = new StringBuilder("\"");
			foreach(char c in s) {
				if(c == '"' || c == '\\') b.Append('\\').Append(c);
				else if(c < ' ') b.AppendFormat("\\u{0:x4}", (int)c);
				else b.Append(c);
			}
			return b.Append('"').ToString();
		}

		private void _Object(IMessage value) {
			_w.Write("{");
			_open.Push(new bool[] {false, false});
			value.Serialize(this);
			_open.Pop();
			_w.Write("}");
		}

		public void BeginArray(string name) {
			_Name(name);
			_w.Write("[");
			_open.Push(new bool[] {true, false});
		}

		public void EndArray(string name) {
			_open.Pop();
			_w.Write("]");
		}

		public void WriteField(string name, int value) {
			_Name(name);
			_w.Write(value.ToString(CultureInfo.InvariantCulture));
		}

		public void WriteField(string name, string value) {
			_Name(name);
			_w.Write(value == null ? "null" : _Quote(value));
		}

		public void WriteField(string name, double value) {
			_Name(name);
			_w.Write(value.ToString("R", CultureInfo.InvariantCulture));
		}

		public void WriteField(string name, byte[] value) {
			_Name(name);
			_w.Write(_Quote(Convert.ToBase64String(value)));
		}

		public void WriteField(string name, bool value) {
			_Name(name);
			_w.Write(value ? "true" : "false");
		}

		public void WriteField(string name, Sooid value) {
			_Name(name);
			_w.Write(_Quote(value.ToString()));
		}

		public void WriteField(string name, Guid value) {
			_Name(name);
			_w.Write(_Quote(value.ToString()));
		}

		public void WriteField(string name, long value) {
			_Name(name);
			_w.Write(value.ToString(CultureInfo.InvariantCulture));
		}

		public void WriteObject(string name, IMessage value) {
			_Name(name);
			_Object(value);
		}

		public void WriteMessage(string name, IMessage value) {
			_Name(name + ":" + value.MessageTypeName);
			_Object(value);
		}
	}
}
