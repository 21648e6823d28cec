/*
 * Formats a message for the log as its type name followed by braces holding name=value pairs.
 * MessageToStringForLog starts the text and calls _Body, which passes the writer to the message's
 * Serialize. Serialize then calls the Write methods, and each one first calls _Name to add the
 * separator and the field name. A nested object or message goes through _Body again, so a single
 * StringBuilder and the _first flag serve the whole tree. Array begin and end leave no mark, so
 * array elements appear as repeated fields.
 */
using System;
using System.Globalization;
using System.Text;

namespace Messaging {
	/// <summary>
	/// Renders a message as one line of text for the log: Type{name=value, ...}.
	/// </summary>
	public class StringMessageWriter: IMessageWriter {
		// Longest log line kept when the debug writer asks for truncation.
		private const int _TruncateAt = 1024;

		private StringBuilder _b = new StringBuilder();
		private bool _first = true;

		public static string MessageToStringForLog(IMessage m) {
			StringMessageWriter w = new StringMessageWriter();
			w._b.Append(m.MessageTypeName);
			w._Body(m);
			string s = w._b.ToString();
			if(MessagingDebug.ShouldTruncateLog && s.Length > _TruncateAt) {
				s = s.Substring(0, _TruncateAt) + "...";
			}
			return s;
		}

		private void _Body(IMessage m) {
			_b.Append("{");
			_first = true;
			m.Serialize(this);
			_b.Append("}");
			// Set back to false so that a field after a nested body gets its comma, as in A{x=1,
			// o={y=2}, z=3}.
			_first = false;
		}

		private void _Name(string name) {
			if(!_first) _b.Append(", ");
			_first = false;
			_b.Append(name).Append("=");
		}

		public void BeginArray(string name) {
		}

		public void EndArray(string name) {
		}

		public void WriteField(string name, int value) {
			_Name(name);
			_b.Append(value);
		}

		public void WriteField(string name, string value) {
			_Name(name);
			_b.Append('"').Append(value).Append('"');
		}

		public void WriteField(string name, double value) {
			_Name(name);
			_b.Append(value.ToString(CultureInfo.InvariantCulture));
		}

		public void WriteField(string name, byte[] value) {
			_Name(name);
			_b.Append(Convert.ToBase64String(value));
		}

		public void WriteField(string name, bool value) {
			_Name(name);
			_b.Append(value ? "true" : "false");
		}

		public void WriteField(string name, Sooid value) {
			_Name(name);
			_b.Append(value.ToStringSafe());
		}

		public void WriteField(string name, Guid value) {
			_Name(name);
			_b.Append(value);
		}

		public void WriteField(string name, long value) {
			_Name(name);
			_b.Append(value);
		}

		public void WriteObject(string name, IMessage value) {
			_Name(name);
			_Body(value);
		}

		public void WriteMessage(string name, IMessage value) {
			_Name(name);
			_b.Append(value.MessageTypeName);
			_Body(value);
		}
	}
}
