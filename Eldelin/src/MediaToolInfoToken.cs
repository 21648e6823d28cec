/*
 * Parses one "name::value" line of tool output into a typed token, keeping the raw name and the
 * value text.
 */
using System;

namespace Eldelin
{
	public class MediaToolInfoToken
	{
		public bool IsUnknown { get { return Type == MediaToolInfoTokenType.Unknown; } }
		public string RawToken { get; private set; }
		public string Value { get; private set; }
		public MediaToolInfoTokenType Type { get; private set; }

		/// <summary>
		/// Splits at the first "::" of the trimmed line: "samplerate::44100" gives name samplerate
		/// and value 44100, and "a::b::c" gives a and b::c. Without "::" the name is empty, the
		/// whole untrimmed line becomes the value and the type is Unknown.
		/// </summary>
		internal MediaToolInfoToken(string line)
		{
			var tok = "";
			var val = line;

			line = line.Trim();
			var idx = line.IndexOf("::");
			if (idx >= 0)
			{
				tok = line.Substring(0, idx);
				val = line.Substring(idx + 2);
			}

			_Init(tok, val);
		}

		internal MediaToolInfoToken(string tok, string value)
		{
			_Init(tok, value);
		}

		/// <summary>
		/// Names match exactly and case-sensitively; any other name, including the empty one, is
		/// typed Unknown.
		/// </summary>
		private void _Init(string tok, string value)
		{
			RawToken = tok;
			Value = value;

			switch (tok)
			{
				case "bitrate": Type = MediaToolInfoTokenType.Bitrate; return;
				case "samplerate": Type = MediaToolInfoTokenType.SampleRate; return;
				case "bitspersample": Type = MediaToolInfoTokenType.BitsPerSample; return;
				case "channels": Type = MediaToolInfoTokenType.Channels; return;
				case "format": Type = MediaToolInfoTokenType.Format; return;
				case "mp3seektable": Type = MediaToolInfoTokenType.Mp3SeekTable; return;
				
				case "trace": Type = MediaToolInfoTokenType.Trace; return;
				case "error": Type = MediaToolInfoTokenType.Error; return;

				case "lame_debug": Type = MediaToolInfoTokenType.LameDebug; return;
				case "lame_msg": Type = MediaToolInfoTokenType.LameMsg; return;
				case "lame_error": Type = MediaToolInfoTokenType.LameError; return;

				case "xing": Type = MediaToolInfoTokenType.XingHeader; return;
				case "framecount": Type = MediaToolInfoTokenType.FrameCount; return;
				case "encoderinfo": Type = MediaToolInfoTokenType.EncoderInfo; return;

				case "audioparams": Type = MediaToolInfoTokenType.AudioParams; return;
				default: Type = MediaToolInfoTokenType.Unknown; break;
			}
		}

		public override string ToString()
		{
			return "TOKEN: " + Type.ToString() + " === " + Value;
		}
	}
}
