/*
 * Parses an audioparams value of four slash-separated integers, so "44100/16/2/1000" means 44100
 * Hz, 16 bits, 2 channels and 1000 frames; any other number of parts throws FormatException.
 */
using System;

namespace Eldelin
{
	public class MediaToolStreamParameters
	{
		public readonly int SampleRate;
		public readonly int BitsPerSample;
		public readonly int Channels;
		public readonly long FrameCount;
			
		public MediaToolStreamParameters(string s)
		{
			var parts = s.Split('/');
			if (parts.Length != 4)
				throw new FormatException("Invalid audioparams [" + s + "]");

			SampleRate = int.Parse(parts[0]);
			BitsPerSample = int.Parse(parts[1]);
			Channels = int.Parse(parts[2]);
			FrameCount = long.Parse(parts[3]);
		}
	}
}
