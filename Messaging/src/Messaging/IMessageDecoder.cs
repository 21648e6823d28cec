namespace Messaging {
	/// <summary>
	/// Each call returns the next message of the input, or null at its end.
	/// </summary>
	public interface IMessageDecoder {
		IMessage DecodeResponse(out int requestId, out bool isFinal);
		IMessage DecodeRequest(out int requestId);
		IMessage DecodeMessage();
	}
}
