/*
 * Counterpart of IMessageDecoder; responses and requests carry their request id.
 */
namespace Messaging {
	public interface IMessageEncoder {
		void EncodeResponse(IMessage m, bool isFinal, int requestId);
		void EncodeRequest(IMessage m, int requestId);
		void EncodeMessage(IMessage m);
		void Close();
	}
}
