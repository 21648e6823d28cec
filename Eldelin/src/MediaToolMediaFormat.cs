/*
 * Collects the format-describing tokens into one read-only record of sample rate, channels, bits
 * per sample, bit rate, container format and encoder info; the second constructor takes those
 * values directly.
 */
using System;
using System.Collections.Generic;

namespace Eldelin
{
	public class MediaToolMediaFormat
	{
		public readonly MediaToolInputFormat Format;
		public readonly string EncoderInfo;
		public readonly int SampleRate;
		public readonly int Channels;
		public readonly int BitsPerSample;
		public readonly int? BitRate;

		/// <summary>
		/// Scans every token, so a repeated token overwrites an earlier one. Fields without a token
		/// stay 0, or null for BitRate and EncoderInfo. Numeric values go through int.Parse and
		/// throw on non-numeric text.
		/// </summary>
		internal MediaToolMediaFormat(IEnumerable<MediaToolInfoToken> tokens)
		{
			foreach (var tok in tokens)
			{
				if (tok.Type == MediaToolInfoTokenType.SampleRate)
					SampleRate = int.Parse(tok.Value);
				else if (tok.Type == MediaToolInfoTokenType.Bitrate)
					BitRate = int.Parse(tok.Value);
				else if (tok.Type == MediaToolInfoTokenType.BitsPerSample)
					BitsPerSample = int.Parse(tok.Value);
				else if (tok.Type == MediaToolInfoTokenType.Channels)
					Channels = int.Parse(tok.Value);
				else if (tok.Type == MediaToolInfoTokenType.EncoderInfo)
					EncoderInfo = tok.Value.Trim();
				else if (tok.Type == MediaToolInfoTokenType.Format)
				{
					// Format names must match exactly; any other name maps to Unknown.
					switch (tok.Value)
					{
						case "mp3": Format = MediaToolInputFormat.Mp3; break;
						case "wav": Format = MediaToolInputFormat.Wav; break;
						case "aac": Format = MediaToolInputFormat.Aac; break;
						case "alac": Format = MediaToolInputFormat.Alac; break;
						case "flac": Format = MediaToolInputFormat.Flac; break;
						case "aiff": Format = MediaToolInputFormat.Aiff; break;
						case "ogg": Format = MediaToolInputFormat.Ogg; break;
						default: Format = MediaToolInputFormat.Unknown; break;
					}
				}
			}
		}

		internal MediaToolMediaFormat(int srate, int channels, int bps, int? br, MediaToolInputFormat format, string encoderinfo)
		{
			EncoderInfo = encoderinfo;
			Format = format;
			SampleRate = srate;
			Channels = channels;
			BitsPerSample = bps;
			BitRate = br;
		}
	}
}
