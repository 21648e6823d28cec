/*
 * Runs an external media tool as a child process and manages its command line, streams and result.
 * Callers set the properties, then call Start, which builds the argument string and launches the
 * process, and then use DataInputStream and DataOutputStream while a background thread collects
 * standard error. Finish waits for that thread and for the process, turns a failing exit code into
 * an exception, and parses the collected standard error into info tokens. FrameCount, Format and
 * InfoTokens read those tokens and work only after a successful Finish. StreamParameters can
 * arrive earlier, and StreamParametersReady signals when it does.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Eldelin
{
	public class MediaTool : IDisposable
	{
		public bool TraceOnStandardError { get; set; }

		/// <summary>
		/// Signalled from the standard error reader thread once an audioparams line has been parsed
		/// into StreamParameters; wait on it before reading that property while the tool is still
		/// running.
		/// </summary>
		public readonly ManualResetEvent StreamParametersReady = new ManualResetEvent(false);

		/// <summary>
		/// Guards the lifecycle flags and the token list; it is not held while Finish waits on the
		/// reader thread or the process.
		/// </summary>
		private object _lock = new object();
		
		private ChildProcess _p;
		private MediaToolExitCode _exitcode;
		/// <summary>
		/// Lifecycle flags that make Start and Finish single-use and let Kill and Dispose run only
		/// once.
		/// </summary>
		private bool _didstart;
		private bool _diddispose;
		private bool _didfinish;
		private bool _didfinishsuccess;
		private bool _didkill;
		/// <summary>
		/// Set while the arguments are built if either format-printing option is requested;
		/// FrameCount and Format refuse to run without it.
		/// </summary>
		private bool _diddetectformat;

		/// <summary>
		/// Set by the reader thread when standard error ends or fails, so Finish knows _errorstream
		/// is complete.
		/// </summary>
		private ManualResetEvent _stderrmre = new ManualResetEvent(false);
		/// <summary>
		/// Every standard error line, each with a newline appended, in arrival order; only the
		/// reader thread writes it.
		/// </summary>
		private StringBuilder _errorstream = new StringBuilder();
		/// <summary>
		/// Filled from _errorstream by _ParseStderr during Finish.
		/// </summary>
		private List<MediaToolInfoToken> _infotokens = new List<MediaToolInfoToken>();

		private System.IO.Stream _datain;
		private System.IO.Stream _dataout;

		private ManagedPipe _pipe;

		/// <summary>
		/// Sentinel defaults: -1 turns off a numeric option and false turns off a flag, so
		/// _BuildArgs emits nothing for an option left at its default.
		/// </summary>
		public MediaTool()
		{
			Truncate = -1;
			Downsample4x2x = false;
			Encapsulate = false;
			EncapsulateBits = -1;
			EncapsulateOption = -1;
			EncapsulateRingShiftOption = -1;

			SeekToFrame = -1;
			MaxFrameCount = -1;
			DetectMediaFormat = false;
			DetectMediaFormatFull = false;

			MediaUrl = null;
			InputFormat = MediaToolInputFormat.Auto;
			OutputFormat = MediaToolOutputFormat.None;

			SrcHz = -1;
			SrcType = MediaToolSrcType.NoSrc;

			StreamingMedia = false;

			Mp3CbrBitrate = -1;
			Mp3VbrMode = -1;
			Mp3Quality = -1;
			
			AacAbr = -1;
			AacCutoff = -1;
			AacQuantQuality = -1;

			FlacSeektableFrames = -1;
		}

		/// <summary>
		/// Kills the process first, then closes the events and releases the process and pipe; the
		/// reader thread tolerates the closed event.
		/// </summary>
		public void Dispose()
		{
			lock (_lock)
			{
				if (_diddispose)
					return;

				_diddispose = true;

				// Kill takes _lock again, which works because a monitor can be re-entered on the
				// same thread.
				this.Kill();

				_stderrmre.Close();
				try { this.StreamParametersReady.Close(); }
				catch { }

				if (_p != null)
				{
					_p.Dispose();
					_p = null;
				}

				if (_pipe != null)
				{
					_pipe.Dispose();
					_pipe = null;
				}
			}
		}

		/// <summary>
		/// Returns the first framecount token parsed as a long; NotSupportedException means the
		/// tool printed no such token.
		/// </summary>
		public long FrameCount
		{
			get
			{
				if (!_didfinishsuccess)
					throw new InvalidOperationException();
				if (!_diddetectformat)
					throw new InvalidOperationException();

				lock (_lock)
				{
					foreach (var tok in _infotokens)
						if (tok.Type == MediaToolInfoTokenType.FrameCount)
							return long.Parse(tok.Value);

					throw new NotSupportedException();
				}
			}
		}

		/// <summary>
		/// Assigned from the reader thread; stays null until an audioparams line parses.
		/// </summary>
		public MediaToolStreamParameters StreamParameters
		{
			get;
			private set;
		}
		/// <summary>
		/// Builds a new MediaToolMediaFormat from the whole token list on each call.
		/// </summary>
		public MediaToolMediaFormat Format
		{
			get
			{
				if (!_didfinishsuccess)
					throw new InvalidOperationException();
				if (!_diddetectformat)
					throw new InvalidOperationException();

				return new MediaToolMediaFormat(_infotokens);
			}
		}


		/// <summary>
		/// Wraps the token list itself rather than a copy, so callers cannot modify it.
		/// </summary>
		public ReadOnlyCollection<MediaToolInfoToken> InfoTokens
		{
			get
			{
				if (!_didfinishsuccess)
					throw new InvalidOperationException();

				return new ReadOnlyCollection<MediaToolInfoToken>(_infotokens);
			}
		}

		/// <summary>
		/// Marks the tool as killed before killing the process, so a later Finish reports no
		/// success even if the exit code is Success. Any exception from the kill is swallowed,
		/// including the one raised when Start has not run.
		/// </summary>
		public void Kill()
		{
			lock (_lock)
			{
				if (_didkill)
					return;

				_didkill = true;
			}

			try
			{
				_p.Kill();
			}
			catch { }
		}

		/// <summary>
		/// Usable once; the flag is set before the arguments are checked, so an instance whose
		/// _BuildArgs threw cannot be started again.
		/// </summary>
		public void Start()
		{
			lock (_lock)
			{
				if (_didstart)
					throw new InvalidOperationException();

				_didstart = true;
			}

			var args = _BuildArgs();

			_p = new ChildProcess();
			_p.StartInfo.RedirectStandardInput = true;
			_p.StartInfo.RedirectStandardOutput = true;
			_p.StartInfo.RedirectStandardError = true;

			// The light executable is used whenever its file exists; a failing existence check
			// falls back to the regular one.
			var useLight = false;
			try
			{
				if (System.IO.File.Exists(MediaToolLightInfo.Exe)) useLight = true;
			}
			catch (System.Exception)
			{}
			
			if (useLight)
			{
				Debug.WriteDebug("MediaTool light");
				_p.StartInfo.FileName = MediaToolLightInfo.Exe;
			}
			else
				_p.StartInfo.FileName = MediaToolInfo.Exe;

			_p.StartInfo.Arguments = args;
			_p.StartInfo.EnableProcessReaper = true;
			_p.Start();

			// The caller does the reading and writing through DataOutputStream and
			// DataInputStream.
			_dataout = _p.StandardOutput;
			_datain = _p.StandardInput;

			// Each standard error line is checked for the audioparams prefix and is always
			// appended to _errorstream. For example, "audioparams::44100/16/2/1000\n" gives 44100
			// Hz, 16 bits, 2 channels and 1000 frames, and the integer parsers accept the trailing
			// newline. A malformed value is swallowed and leaves StreamParametersReady unset.
			_DumpProcessStream(_p.StandardError, delegate(string x)
				{
					try
					{
						if (x.StartsWith("audioparams::"))
						{
							var v = x.Substring("audioparams::".Length);
							StreamParameters = new MediaToolStreamParameters(v);
							StreamParametersReady.Set();
						}
					}
					catch { }

					_errorstream.Append(x);
				});
		}

		/// <summary>
		/// Reads the stream to its end on a background thread with a 128 KiB stack and passes each
		/// line to printer with its newline restored. _stderrmre is set however the loop ends, so
		/// Finish does not wait forever on a thread that failed.
		/// </summary>
		void _DumpProcessStream(Stream s, Callback<string> printer)
		{
			new Thread(new ThreadStart(delegate()
				{
					try
					{
						using (var input = new StreamReader(s))
						{
							while (true)
							{
								var s2 = input.ReadLine();
								if (s2 == null)
									break;

								printer(s2 + "\n");
							}
						}
					}
					catch { }
					finally
					{
						try
						{
							// Dispose may already have closed this event, so Set can throw; the
							// catch keeps that exception from escaping the thread.
							_stderrmre.Set();
						}
						catch { }
					}
				}), 131072)
					{ IsBackground = true }.Start();
		}

		/// <summary>
		/// Builds the command line in a fixed order, with options first and the input last: either
		/// the quoted MediaUrl or "-" for streaming. Exactly one of the two must be set. For
		/// example, OutputFormat PcmLe, SeekToFrame 100 and MediaUrl C:\a b.mp3 give --outformat
		/// pcm_le --seek 100 "C:\a b.mp3".
		/// </summary>
		private string _BuildArgs()
		{
			var sb = new StringBuilder();

			if (MediaUrl == null && !StreamingMedia)
				throw new ArgumentException("One of MediaUrl or StreamingMedia must be set");

			if (MediaUrl != null && StreamingMedia)
				throw new ArgumentException("Only One of MediaUrl or StreamingMedia may be set");

			// INPUT/OUTPUT FORMAT:
			//

			if (InputFormat != MediaToolInputFormat.Auto)
				sb.Append("--informat " + _InputFormatToString(InputFormat) + " ");

			if (OutputFormat != MediaToolOutputFormat.None)
				sb.Append("--outformat " + _OutputFormatToString(OutputFormat) + " ");

			// CONTROL:
			//

			if (SeekToFrame != -1)
				sb.Append("--seek " + SeekToFrame.ToString() + " ");

			if (MaxFrameCount != -1)
				sb.Append("--count " + MaxFrameCount.ToString() + " ");

			// Records that format tokens were requested, which FrameCount and Format check later.
			if (DetectMediaFormat)
			{
				_diddetectformat = true;
				sb.Append("--printformat ");
			}

			if (DetectMediaFormatFull)
			{
				_diddetectformat = true;
				sb.Append("--printfullformat ");
			}

			// EFFECTS:
			//

			if (Truncate != -1)
				sb.Append("--truncate " + Truncate.ToString() + " ");

			if (Downsample4x2x)
				sb.Append("--downsample_4x2x ");

			// All three encapsulate values are written, even any still at -1.
			if (Encapsulate)
				sb.Append("--encapsulate " + EncapsulateBits.ToString() + " " + EncapsulateOption.ToString() + " " +
					EncapsulateRingShiftOption.ToString() + " ");

			// Resampling needs both a rate and a type; the type picks the option name.
			if (SrcHz != -1 && SrcType != MediaToolSrcType.NoSrc)
			{
				switch (SrcType)
				{
					case MediaToolSrcType.Cubic: sb.Append("--src_cubic " + SrcHz.ToString() + " "); break;
					case MediaToolSrcType.SrcSincBest: sb.Append("--src_sinc_best " + SrcHz.ToString() + " "); break;
					case MediaToolSrcType.SrcSincMedium: sb.Append("--src_sinc_medium " + SrcHz.ToString() + " "); break;
					case MediaToolSrcType.SrcSincFastest: sb.Append("--src_sinc_fastest " + SrcHz.ToString() + " "); break;
					case MediaToolSrcType.SrcZoh: sb.Append("--src_zoh " + SrcHz.ToString() + " "); break;
					case MediaToolSrcType.SrcLinear: sb.Append("--src_linear " + SrcHz.ToString() + " "); break;
				}
			}

			// ENCODING:
			//

			if (Mp3Xing)
				sb.Append("--mp3_xing ");

			if (Mp3VbrMode != -1)
				sb.Append("--mp3_vbr " + Mp3VbrMode.ToString() + " ");

			if (Mp3CbrBitrate != -1)
				sb.Append("--mp3_cbr " + Mp3CbrBitrate.ToString() + " ");

			if (Mp3Quality != -1)
				sb.Append("--mp3_quality " + Mp3Quality.ToString() + " ");

			if (AacCutoff != -1)
				sb.Append("--aac_cutoff " + AacCutoff.ToString() + " ");

			if (AacQuantQuality != -1)
				sb.Append("--aac_quantquality " + AacQuantQuality.ToString() + " ");

			if (AacAbr != -1)
				sb.Append("--aac_abr " + AacAbr.ToString() + " ");

			if (FlacSeektableFrames != -1)
				sb.Append("--flac_seektable_samples " + FlacSeektableFrames.ToString() + " ");

			if (MediaUrl != null)
				sb.Append(_QuoteArgument(MediaUrl));

			if (StreamingMedia)
				sb.Append("-");

			Debug.WriteTrace("mediatool " + sb.ToString());

			return sb.ToString();
		}

		/// <summary>
		/// Quotes for a parser that reads 2n backslashes before a quote as n backslashes. Runs of
		/// backslashes are held back: before a quote they are doubled plus one, before the closing
		/// quote they are doubled, and elsewhere they are written unchanged. For example, a\"b
		/// becomes "a\\\"b" and dir\ becomes "dir\\".
		/// </summary>
		private static string _QuoteArgument(string s)
		{
			var sb = new StringBuilder("\"");
			var backslashes = 0;
			foreach (var ch in s)
			{
				if (ch == '\\')
				{
					backslashes++;
					continue;
				}

				if (ch == '"')
					sb.Append('\\', backslashes * 2 + 1);
				else
					sb.Append('\\', backslashes);

				backslashes = 0;
				sb.Append(ch);
			}
			sb.Append('\\', backslashes * 2);
			sb.Append('"');
			return sb.ToString();
		}

		/// <summary>
		/// Any value not listed throws ArgumentException.
		/// </summary>
		private string _InputFormatToString(MediaToolInputFormat o)
		{
			switch (o)
			{
				case MediaToolInputFormat.Auto: return "auto";
				case MediaToolInputFormat.Mp3: return "mp3";
				case MediaToolInputFormat.Aac: return "aac";
				case MediaToolInputFormat.Alac: return "alac";
				case MediaToolInputFormat.Wav: return "wav";
				case MediaToolInputFormat.Flac: return "flac";
				case MediaToolInputFormat.Aiff: return "aiff";
				case MediaToolInputFormat.Ogg: return "ogg";
				default: throw new ArgumentException();
			}
		}

		/// <summary>
		/// Aac output is requested by the name m4a.
		/// </summary>
		private string _OutputFormatToString(MediaToolOutputFormat o)
		{
			switch (o)
			{
				case MediaToolOutputFormat.None: return "none";
				case MediaToolOutputFormat.PcmLe: return "pcm_le";
				case MediaToolOutputFormat.PcmBe: return "pcm_be";
				case MediaToolOutputFormat.Wav: return "wav";
				case MediaToolOutputFormat.Mp3: return "mp3";
				case MediaToolOutputFormat.Aac: return "m4a";
				case MediaToolOutputFormat.Flac: return "flac";
				default: throw new ArgumentException();
			}
		}

		/// <summary>
		/// Callable once and only after Start. It waits first for standard error to close, so
		/// _errorstream is complete, and then for the process to exit. The exit code is stored
		/// before any exception is thrown, so ExitCode still reports a failure.
		/// </summary>
		public void Finish()
		{
			lock (_lock)
			{
				if (_didfinish)
					throw new InvalidOperationException();

				_didfinish = true;
			}

			_stderrmre.WaitOne();
			_p.WaitForExit();
			var x = _p.ExitCode;

			_exitcode = (MediaToolExitCode)x;

			if (_p != null)
			{
				_p.Dispose();
				_p = null;
			}

			if (_pipe != null)
			{
				_pipe.Dispose();
				_pipe = null;
			}

			// Throws for every code except Success, so the token parsing below runs only after a
			// successful exit.
			_MaybeThrowException(_exitcode);

			lock (_lock)
			{
				_ParseStderr();

				// A run that was killed never counts as successful, whatever its exit code.
				_didfinishsuccess = (_exitcode == MediaToolExitCode.Success && !_didkill);
			}

			var sb = new StringBuilder();
			var found = false;

			for (var i = 0; i < _infotokens.Count; ++i)
			{
				var tok = _infotokens[i];
				if (i != 0)
					sb.Append(" ");

				var val = tok.Value;
				// Long values are cut to 17 characters plus "...", so a 25-character value prints
				// as 20 characters.
				if (val.Length > 20)
					val = val.Substring(0, 17) + "...";

				sb.Append("[" + tok.Type.ToString() + "::" + val + "]");
				found = true;
			}

			Debug.WriteTrace("MediaTool[exit=" + ((MediaToolExitCode)x).ToString() + "]: " + (found ? sb.ToString() : "<no trace>"));

			if (_exitcode != MediaToolExitCode.Success)
				Debug.WriteWarning("MediaTool exited with bad exitcode: " + x.ToString());
		}

		/// <summary>
		/// Turns each non-blank trimmed line into a token; lines without "::" are warned about but
		/// still kept, as Unknown tokens.
		/// </summary>
		private void _ParseStderr()
		{
			using (StringReader rdr = new StringReader(_errorstream.ToString()))
			{
				while (true)
				{
					var s = rdr.ReadLine();
					if (s == null)
						break;

					s = s.Trim();
					if (s == "")
						continue;

					if (!s.Contains("::"))
						Debug.WriteWarning("Mediatool non-token output: " + s);

					_infotokens.Add(new MediaToolInfoToken(s));
				}
			}
		}

		/// <summary>
		/// Maps codes to the exception subclasses; unlisted codes such as BadArguments get the base
		/// MediaToolException.
		/// </summary>
		private void _MaybeThrowException(MediaToolExitCode code)
		{
			switch (code)
			{
				case MediaToolExitCode.Success: break;
				case MediaToolExitCode.IoFailure: throw new MediaToolIOException(code);
				case MediaToolExitCode.FileNotFound: throw new MediaToolIOException(code);
				case MediaToolExitCode.CorruptMedia: throw new MediaToolCorruptMediaException(code);
				case MediaToolExitCode.UnsupportedFormat: throw new MediaToolUnsupportedException(code);
				case MediaToolExitCode.UnsupportedAudioParams: throw new MediaToolUnsupportedException(code);
				default: throw new MediaToolException(code);
			}
		}

		/// <summary>
		/// Readable once Finish has been entered; after a Finish that threw, it still holds the
		/// failing code.
		/// </summary>
		public MediaToolExitCode ExitCode
		{
			get
			{
				if (!_didfinish)
					throw new InvalidOperationException();

				return _exitcode;
			}
		}

		public string MediaUrl { get; set; }

		public bool StreamingMedia { get; set; }

		public int SrcHz { get; set; }
		public MediaToolSrcType SrcType { get; set; }

		public bool DetectMediaFormat { get; set; }
		public bool DetectMediaFormatFull { get; set; }

		public long SeekToFrame { get; set; } // -1 is disabled
		public long MaxFrameCount { get; set; } // -1 disabled

		public MediaToolInputFormat InputFormat { get; set; }
		public MediaToolOutputFormat OutputFormat { get; set; }

		public int Truncate { get; set; } // -1 is disabled
		public bool Downsample4x2x { get; set; } // false is disabled
		public bool Encapsulate { get; set; }
		public int EncapsulateBits { get; set; }
		public int EncapsulateOption { get; set; }
		public int EncapsulateRingShiftOption { get; set; }

		public bool Mp3Xing { get; set; }
		public int Mp3VbrMode { get; set; }
		public int Mp3CbrBitrate { get; set; }
		public int Mp3Quality { get; set; }
		public int AacAbr { get; set; }
		public int AacCutoff { get; set; }
		public int AacQuantQuality { get; set; }

		public long FlacSeektableFrames { get; set; }

		/// <summary>
		/// Only for streaming input, where the argument "-" is passed instead of a URL; null before
		/// Start.
		/// </summary>
		public System.IO.Stream DataInputStream
		{
			get
			{
				if (!StreamingMedia)
					throw new InvalidOperationException();

				return _datain;
			}
		}

		/// <summary>
		/// Null before Start.
		/// </summary>
		public System.IO.Stream DataOutputStream
		{
			get
			{
				if (OutputFormat == MediaToolOutputFormat.None)
					throw new InvalidOperationException();

				return _dataout;
			}
		}
	}
}
