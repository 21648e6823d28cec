namespace Messaging {
	/// <summary>
	/// Receives the library's log output; set through MessagingDebug.DebugWriter.
	/// </summary>
	public interface IMessagingDebugWriter {
		bool ShouldTruncateLog { get; }
		void WriteWarning(string s);
		void WriteError(string s);
		void WriteTrace(string s);
	}
}
