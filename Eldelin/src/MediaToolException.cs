/*
 * Exceptions for the media tool's non-success exit codes, each carrying the code and a readable
 * message. MediaTool picks the subclass from the code, so callers can catch corrupt-media,
 * unsupported and I/O failures separately.
 */
using System;

namespace Eldelin
{
	public class MediaToolException : Exception
	{
		public MediaToolException(MediaToolExitCode code) :
			base(_CodeToString(code))
		{
			ExitCode = code;
		}

		/// <summary>
		/// Success has no message and throws ArgumentException, so no exception can be built for a
		/// successful run; unlisted codes fall back to their enum text.
		/// </summary>
		private static string _CodeToString(MediaToolExitCode code)
		{
			switch (code)
			{
				case MediaToolExitCode.Success: throw new ArgumentException();
				case MediaToolExitCode.BadArguments: return "Bad Arguments";
				case MediaToolExitCode.InternalError: return "Internal Error";
				case MediaToolExitCode.InitFailed: return "Init Failed";
				case MediaToolExitCode.IoFailure: return "IO Failure";
				case MediaToolExitCode.FileNotFound: return "File Not Found";
				case MediaToolExitCode.CorruptMedia: return "Corrupt Media";
				case MediaToolExitCode.UnsupportedFormat: return "Unsupported Format";
				case MediaToolExitCode.UnsupportedAudioParams: return "Unsupported Audio Parameters";
				default: return "Unknown Exit code: " + code.ToString();
			}
		}

		public MediaToolExitCode ExitCode { get; private set; }
	}

	public class MediaToolCorruptMediaException : MediaToolException
	{
		public MediaToolCorruptMediaException(MediaToolExitCode code) : base(code) { }
	}

	public class MediaToolUnsupportedException : MediaToolException
	{
		public MediaToolUnsupportedException(MediaToolExitCode code) : base(code) { }
	}

	public class MediaToolIOException : MediaToolException
	{
		public MediaToolIOException(MediaToolExitCode code) : base(code) { }
	}
}
