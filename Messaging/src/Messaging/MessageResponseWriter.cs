namespace Messaging {
	/// <summary>
	/// Handed to a MessageServerHandler: writes the responses to one request, under its id.
	/// </summary>
	public class MessageResponseWriter {
		private MessageWriteHelper _w;
		private int _requestId;

		public MessageResponseWriter(MessageWriteHelper w, int requestId) {
			_w = w;
			_requestId = requestId;
		}

		public void WriteResponse(IMessage m, bool isFinal) {
			_w.WriteResponse(m, isFinal, _requestId);
		}
	}
}
