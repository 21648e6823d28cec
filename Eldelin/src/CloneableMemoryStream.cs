/*
 * Presents a byte array as a read-only, seekable stream. Reads copy out of the array and move a
 * private position forward, while writes and length changes throw. Clone returns a new stream over
 * the same array, not a copy of it, with its own position starting at zero.
 */
using System;
using System.IO;

namespace Eldelin
{
	public class CloneableMemoryStream : System.IO.Stream, ICloneable
	{
		/// <summary>
		/// The array is shared with every clone. Its length is the stream's Length.
		/// </summary>
		byte[] _buf;
		long _position;

		public CloneableMemoryStream(byte[] buf)
		{
			_buf = buf;
		}

		public override bool CanRead
		{
			get
			{
				return true;
			}
		}

		public override bool CanSeek
		{
			get
			{
				return true;
			}
		}

		public override bool CanWrite
		{
			get
			{
				return false;
			}
		}

		public override void Flush()
		{
		}

		public override long Length
		{
			get
			{
				return _buf.Length;
			}
		}

		public override long Position
		{
			get
			{
				return _position;
			}
			set
			{
				_position = value;
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// Clamps the count to the bytes that are left. With Length 10, position 7 and count 5,
			// three bytes are copied and 3 is returned; at the end of the stream the result is 0.
			if (_position + count > Length)
				count = (int)(Length - _position);

			Buffer.BlockCopy(_buf, (int)_position, buffer, offset, count); 
			_position += count;

			return count;
		}

		public override long Seek(long offset, System.IO.SeekOrigin origin)
		{
			long pos = 0;
			switch(origin)
			{
				case System.IO.SeekOrigin.Begin: pos = offset; break;
				// The offset from End is normally zero or negative, so Length 10 with offset -4
				// gives position 4.
				case System.IO.SeekOrigin.End: pos = this.Length + offset; break;
				case System.IO.SeekOrigin.Current: pos = _position + offset; break;
				default: throw new ArgumentException();
			}

			// Seeking to exactly Length is allowed, since that position means end of
			// stream.
			if (pos < 0 || pos > Length)
                throw new ArgumentException();

			_position = pos;
			return pos;
		}

		public override void SetLength(long value)
		{
			throw new InvalidOperationException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new InvalidOperationException();
		}

		public object Clone()
		{
			// Only the array is passed on, so the clone starts at position 0 whatever this
			// stream's position is.
			return new CloneableMemoryStream(_buf);
		}
	}
}
