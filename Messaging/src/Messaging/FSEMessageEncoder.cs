//Formats message in FSE

namespace Messaging {
	/// <summary>
	/// Wraps each message in an FSE element list named by its type. The three Encode methods differ
	/// only in the final flag and request id they pass to BeginMessage.
	/// </summary>
	public class FSEMessageEncoder: IMessageEncoder {
		private FSEMessageWriter _w;

		public FSEMessageEncoder(FSE.IWriter w) {
			_w = new FSEMessageWriter(w);
		}

		public void EncodeResponse(IMessage m, bool isFinal, int requestId) {
			_w.BeginMessage(m.MessageTypeName, isFinal, requestId);
			m.Serialize(_w);
			_w.EndMessage();
		}

		public void EncodeRequest(IMessage m, int requestId) {
			// Requests are always written as non-final, so BeginMessage adds __nonFinal to every
			// request.
			_w.BeginMessage(m.MessageTypeName, false, requestId);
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
