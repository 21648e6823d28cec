using System.IO;

namespace Messaging {
	/// <summary>
	/// Each message becomes one "message" element of the XmlMessageWriter's root; Close ends the
	/// root.
	/// </summary>
	public class XmlMessageEncoder: IMessageEncoder {
		private XmlMessageWriter _w;

		public XmlMessageEncoder(TextWriter w) {
			_w = new XmlMessageWriter(w);
		}

		public void EncodeResponse(IMessage m, bool isFinal, int requestId) {
			_w.BeginMessage(m.MessageTypeName, isFinal, requestId);
			m.Serialize(_w);
			_w.EndMessage();
		}

		public void EncodeRequest(IMessage m, int requestId) {
			_w.BeginMessage(m.MessageTypeName, true, requestId);
			m.Serialize(_w);
			_w.EndMessage();
		}

		public void EncodeMessage(IMessage m) {
			_w.BeginMessage(m.MessageTypeName, true, 0);
			m.Serialize(_w);
			_w.EndMessage();
		}

		public void Close() {
			_w.Close();
		}
	}
}
