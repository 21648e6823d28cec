namespace Messaging {
	/// <summary>
	/// A message that writes its fields to an IMessageWriter and takes them back one by one from a
	/// decoder.
	/// </summary>
	public interface IMessage {
		string MessageTypeName { get; }
		bool IsValid { get; }
		void Validate(string prefix);
		void Serialize(IMessageWriter writer);
		/// <summary>
		/// Throws UnknownFieldException for a field the message does not know.
		/// </summary>
		void SetField(string name, object value);
		IMessage MakeObjectField(string name);
	}
}
