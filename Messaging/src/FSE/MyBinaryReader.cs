/*
 * Reads fixed-size values from a stream: 32- and 64-bit integers most significant byte first,
 * doubles least significant byte first, and GUIDs with their first three fields byte-swapped. The
 * fixed-size reads go through FillBuffer into one shared 16-byte buffer and decode it before the
 * next call overwrites it. Close or Dispose closes the stream, after which FillBuffer throws.
 */
using System;
using System.IO;

namespace FSE
{
	public class MyBinaryReader : IDisposable
	{
		/// <summary>
		/// Scratch space shared by the fixed-size reads; 16 bytes covers the largest of them, a
		/// GUID.
		/// </summary>
		private byte[] m_buffer;
		private Stream m_stream;

		private const int MaxCharBytesSize = 128;

		public MyBinaryReader(Stream input)
		{
			m_stream = input;
			m_buffer = new byte[16];
		}
		public void Close()
		{
			this.Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				Stream stream = this.m_stream;
				this.m_stream = null;
				if (stream != null)
				{
					stream.Close();
				}
			}
			this.m_stream = null;
			this.m_buffer = null;
		}

		private void FillBuffer(int numBytes)
		{
			FillBuffer(m_buffer, numBytes);
		}

		/// <summary>
		/// Reads and drops numBytes bytes into the shared buffer, so numBytes may be at most 16.
		/// </summary>
		public void SkipBytes(int numBytes)
		{
			FillBuffer(m_buffer, numBytes);
		}

		public void FillBuffer(byte[] buffer, int numBytes)
		{
			int offset = 0;;
			int num = 0;

			if (m_stream == null)
				throw new ObjectDisposedException("stream closed");

			if (numBytes == 1)
			{
				num = m_stream.ReadByte();
				if (num == -1)
				{
					throw new System.IO.EndOfStreamException("read beyond eof");
				}
				buffer[0] = (byte)num;
			}
			else
			{
				// Stream.Read may return fewer bytes than asked, so this loops until numBytes are
				// in; a return of 0 means the stream ended first.
				do
				{
					num = this.m_stream.Read(buffer, offset, numBytes - offset);
					if (num == 0)
					{
						throw new System.IO.EndOfStreamException("read beyond eof");
					}
					offset += num;
				}
				while (offset < numBytes);
			}
		}

		public byte ReadByte()
		{
			int value = m_stream.ReadByte();
			if (value == -1)
			{
				throw new System.IO.EndOfStreamException("read beyond eof");
			}
			return (byte)value;
		}

		public byte[] ReadBytes(int count)
		{
			byte[] result = new byte[count];
			int numRead = 0;
			do
			{
				// count holds what is still missing, so a short read asks only for the rest. If
				// the stream ends early the result is trimmed: asking for 10 bytes with 6 left
				// gives a 6-byte array.
				int num = m_stream.Read(result, numRead, count);
				if (num == 0)
				{
					break;
				}
				numRead += num;
				count -= num;
			}
			while (count > 0);
			if (numRead != result.Length)
			{
				byte[] copy = new byte[numRead];
				Buffer.BlockCopy(result, 0, copy, 0, numRead);
				result = copy;
			}
			return result;
		}

		public double ReadDouble()
		{
			unsafe
			{
				FillBuffer(8);
				uint lo = (uint)(m_buffer[0] | m_buffer[1] << 8 |
					m_buffer[2] << 16 | m_buffer[3] << 24);
				uint hi = (uint)(m_buffer[4] | m_buffer[5] << 8 |
					m_buffer[6] << 16 | m_buffer[7] << 24);
				// Byte 0 is least significant: bytes 00 00 00 00 00 00 F0 3F give
				// 0x3FF0000000000000, the bit pattern of 1.0.
				ulong tmpBuffer = ((ulong)hi) << 32 | lo;
				return *((double*)&tmpBuffer);
			}
		}

		public Guid ReadGuid()
		{
			FillBuffer(16);
			// Guid(byte[]) takes its first 4-, 2- and 2-byte fields least significant byte first,
			// so each is reversed from the stream's order.
			byte temp = m_buffer[0];
			m_buffer[0] = m_buffer[3];
			m_buffer[3] = temp;
			temp = m_buffer[1];
			m_buffer[1] = m_buffer[2];
			m_buffer[2] = temp;
			temp = m_buffer[4];
			m_buffer[4] = m_buffer[5];
			m_buffer[5] = temp;
			temp = m_buffer[6];
			m_buffer[6] = m_buffer[7];
			m_buffer[7] = temp;
			return new Guid(m_buffer);
		}

		public uint ReadUInt32()
		{
			FillBuffer(4);
			// Bytes 00 00 01 02 give 0x00000102, which is 258.
			return (uint)(m_buffer[3] | m_buffer[2] << 8 | m_buffer[1] << 16 |  m_buffer[0] << 24); 
		}
		
		public int ReadInt32()
		{
			FillBuffer(4);
			return (int)(m_buffer[3] | m_buffer[2] << 8 | m_buffer[1] << 16 |  m_buffer[0] << 24); 
		}

		public long ReadInt64()
		{
			FillBuffer(8);
			uint lo = (uint)(m_buffer[7] | m_buffer[6] << 8 | m_buffer[5] << 16 |  m_buffer[4] << 24); 
			uint hi = (uint)(m_buffer[3] | m_buffer[2] << 8 | m_buffer[1] << 16 |  m_buffer[0] << 24); 

			return (long)((ulong)hi) << 32 | lo;
		}
		void IDisposable.Dispose()
		{
			this.Dispose(true);
		}
	}

}
