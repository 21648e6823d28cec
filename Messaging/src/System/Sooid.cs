using System;
using System.Text;

namespace System
{
	/// <summary>
	/// A typed identifier holding string, GUID or binary data.
	/// </summary>
	[Serializable]
	public struct Sooid : IFormattable, IComparable, IComparable<Sooid>, IEquatable<Sooid>
	{
		/// <summary>
		/// Identifier made of a type byte, a data kind, and the raw data bytes. The serialized form
		/// is [type, kind, data...].
		/// </summary>
		public static readonly Sooid Empty = new Sooid(0, "");

		enum _DataType : byte { String, Guid, Binary };
		byte _t;
		_DataType _dt;
		/// <summary>
		/// Lazy hash cache. It is set inside a struct method, so the cached value is lost in copies
		/// made before the first call.
		/// </summary>
		byte _hashashcode;
		int _hashcode;

		byte[] _bytes;

		/// <summary>
		/// Serialize the Sooid into a byte array.
		/// </summary>
		/// <returns>A serialized form of the Sooid.
		/// </returns>
		public byte[] ToArray()
		{
			byte[] _a = new byte[_bytes.Length + 2];
			_a[0] = _t;
			_a[1] = (byte)_dt;
			_bytes.CopyTo(_a, 2);
			return _a;
		}

		/// <summary>
		/// The string data.
		/// </summary>
		public string StringData
		{
			get
			{
				if (_dt == _DataType.String)
					return System.Text.Encoding.UTF8.GetString(_bytes, 0, _bytes.Length);
				throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// The binary data.
		/// </summary>
		public byte[] BinaryData
		{
			get
			{
				if (_dt == _DataType.Binary)
					return (byte[])_bytes.Clone();
				throw new InvalidOperationException();
			}
		}

		public long LongData
		{
			get
			{
                if (_dt == _DataType.Binary && _bytes.Length == 8)
                {
                    byte[] _a = _bytes;
                    // Big-endian order, the reverse of the long constructor. For example, bytes
                    // 00..00 01 give 1.
                    return (long)_a[0] << 56 | (long)_a[1] << 48 | (long)_a[2] << 40 | (long)_a[3] << 32 | (long)_a[4] << 24 | (long)_a[5] << 16 | (long)_a[6] << 8 | (long)_a[7] << 0;
                }

                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// The GUID data.
        /// </summary>
        public Guid GuidData
		{
			get
			{
				if (_dt == _DataType.Guid)
					return new Guid(_bytes);
				throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Check the type of the Sooid.
		/// </summary>
		public bool IsString { get { return _dt == _DataType.String; } }
		public bool IsBinary { get { return _dt == _DataType.Binary; } }
		public bool IsGuid { get { return _dt == _DataType.Guid; } }

		/// <summary>
		/// The length of the same, including the first two bytes
		/// </summary>
		public int ArrayLength { get { return _bytes.Length + 2; } }

		/// <summary>
		/// The length of the same, not including the first two bytes
		/// </summary>
		public int Length { get { return _bytes.Length; } }

		public Sooid(byte[] b)
		{
			// Fails for arrays shorter than 2 bytes. The kind byte is not checked, so an unknown
			// kind only fails later in ToString.
			_bytes = new byte[b.Length - 2];
			_t = b[0];
			_dt = (_DataType)b[1];
			for (int _i = 0; _i < _bytes.Length; _i++)
				_bytes[_i] = b[_i + 2];
			_hashashcode = 0;
			_hashcode = 0;

			if (_bytes == null) throw new ArgumentNullException();
		}

		/// <summary>
		/// Parses the "type:kind:data" form made by ToString, for example "3:0:abc". Only the first
		/// two colons split, so the data may contain colons.
		/// </summary>
		public Sooid(string s)
		{
			int _i = s.IndexOf(':');
			int _i2 = s.IndexOf(':', _i + 1);
			if (_i == -1 || _i2 == -1)
				throw new FormatException();

			_t = byte.Parse(s.Substring(0, _i));
			_dt = (_DataType)byte.Parse(s.Substring(_i + 1, _i2 - _i - 1));
			switch (_dt)
			{
				case _DataType.String:
					_bytes = System.Text.Encoding.UTF8.GetBytes(s.Substring(_i2 + 1));
					break;
				case _DataType.Guid:
					_bytes = (new System.Guid(s.Substring(_i2 + 1)).ToByteArray());
					break;
				case _DataType.Binary:
					_bytes = Convert.FromBase64String(s.Substring(_i2 + 1));
					break;
				default:
					throw new FormatException();
			}
			_hashcode = 0;
			_hashashcode = 0;

			if (_bytes == null) throw new ArgumentNullException();
		}

		public static Sooid Decode(string s) { try { return new Sooid(_FromBase16(s)); } catch (Exception e) { throw new FormatException("Invalid Sooid in Sooid.Decode('" + s + "'): " + e.Message, e); } }
		public static string Encode(Sooid s) { return s.Encode(); }

		public string Encode()
		{
			return _ToBase16(ToArray());
		}

		/// <summary>
		/// Accepts lowercase hex only, two chars per byte. For example, "0a" gives 10, and "0A"
		/// throws FormatException.
		/// </summary>
		static byte[] _FromBase16(string s)
		{
			if (s.Length % 2 != 0)
				throw new FormatException();
			byte[] b = new byte[s.Length / 2];

			for (int i = 0; i < s.Length; i += 2)
			{
				byte high;
				switch (s[i])
				{
					case '0': high = 0x00; break;
					case '1': high = 0x10; break;
					case '2': high = 0x20; break;
					case '3': high = 0x30; break;
					case '4': high = 0x40; break;
					case '5': high = 0x50; break;
					case '6': high = 0x60; break;
					case '7': high = 0x70; break;
					case '8': high = 0x80; break;
					case '9': high = 0x90; break;
					case 'a': high = 0xa0; break;
					case 'b': high = 0xb0; break;
					case 'c': high = 0xc0; break;
					case 'd': high = 0xd0; break;
					case 'e': high = 0xe0; break;
					case 'f': high = 0xf0; break;
					default: throw new FormatException();
				}

				switch (s[i + 1])
				{
					case '0': high += 0x00; break;
					case '1': high += 0x01; break;
					case '2': high += 0x02; break;
					case '3': high += 0x03; break;
					case '4': high += 0x04; break;
					case '5': high += 0x05; break;
					case '6': high += 0x06; break;
					case '7': high += 0x07; break;
					case '8': high += 0x08; break;
					case '9': high += 0x09; break;
					case 'a': high += 0x0a; break;
					case 'b': high += 0x0b; break;
					case 'c': high += 0x0c; break;
					case 'd': high += 0x0d; break;
					case 'e': high += 0x0e; break;
					case 'f': high += 0x0f; break;
					default: throw new FormatException();
				}
				b[i / 2] = high;
			}

			return b;
		}

		string _ToBase16(byte[] p)
		{
			StringBuilder b = new StringBuilder();
			foreach (byte _bb in p)
			{
				int _hi = (_bb >> 4) & 0xf;
				int _lo = _bb & 0xf;
				b.Append("0123456789abcdef"[_hi]);
				b.Append("0123456789abcdef"[_lo]);
			}
			return b.ToString();
		}

		public static Sooid Parse(string s)
		{
			return new Sooid(s);
		}

		/// <summary>
		/// Initializes a new instance of the Sooid class with a Guid.
		/// </summary>
		/// <param name="t">The type byte.</param>
		/// <param name="g">The Guid.</param>
		public Sooid(byte t, Guid g)
		{
			_t = t;
			_hashcode = 0;
			_hashashcode = 0;
			_bytes = g.ToByteArray();
			_dt = _DataType.Guid;

			if (_bytes == null) throw new ArgumentNullException();
		}

		/// <summary>
		/// Initializes a new instance of the Sooid class with a long, converted from / to a 64-bit 8-byte big-endian value.
		/// </summary>
		/// <param name="t">The type byte.</param>
		/// <param name="l">The long.</param>
		public Sooid(byte t, long l)
		{
			_t = t;
			_hashcode = 0;
			_hashashcode = 0;
			_bytes = new byte[8];
			_bytes[0] = (byte)((l >> 56) & 0xff);
			_bytes[1] = (byte)((l >> 48) & 0xff);
			_bytes[2] = (byte)((l >> 40) & 0xff);
			_bytes[3] = (byte)((l >> 32) & 0xff);
			_bytes[4] = (byte)((l >> 24) & 0xff);
			_bytes[5] = (byte)((l >> 16) & 0xff);
			_bytes[6] = (byte)((l >> 8) & 0xff);
			_bytes[7] = (byte)((l) & 0xff);
			_dt = _DataType.Binary;

			if (_bytes == null) throw new ArgumentNullException();
		}

		/// <summary>
		/// Initializes a new instance of the Sooid class by copying another Sooid.
		/// </summary>
		/// <param name="t">The type byte.</param>
		/// <param name="s">The Sooid to copy.</param>
		public Sooid(byte t, Sooid s)
		{
			_t = t;
			_hashcode = s._hashcode;
			_hashashcode = 0;
			// Shares the byte array with s instead of copying it. The copied hash is ignored
			// because the cached flag is reset.
			_bytes = s._bytes;
			_dt = s._dt;

			if (_bytes == null) throw new ArgumentNullException();
		}

		/// <summary>
		/// Initializes a new instance of the Sooid class with a string.
		/// </summary>
		/// <param name="t">The type byte.</param>
		/// <param name="s">The string to copy.</param>
		public Sooid(byte t, string s)
		{
			_t = t;
			_hashcode = 0;
			_hashashcode = 0;
			_bytes = System.Text.Encoding.UTF8.GetBytes(s);
			_dt = _DataType.String;

			if (_bytes == null) throw new ArgumentNullException();
		}

		/// <summary>
		/// Initializes a new instance of the Sooid class with byte[] data.
		/// </summary>
		/// <param name="t">The type byte.</param>
		/// <param name="a">The bytes to copy.</param>
		public Sooid(byte t, byte[] a)
		{
			_t = t;
			_hashcode = 0;
			_hashashcode = 0;
			_bytes = (byte[])a.Clone();
			_dt = _DataType.Binary;

			if (_bytes == null) throw new ArgumentNullException();
		}

		/// <summary>
		/// The Sooid type byte.
		/// </summary>
		public byte Type
		{
			get
			{
				return _t;
			}
		}

		string _DataToString()
		{
			switch (_dt)
			{
				case _DataType.Binary:
					return Convert.ToBase64String(_bytes);
				case _DataType.Guid:
					return new Guid(_bytes).ToString();
				case _DataType.String:
					return System.Text.Encoding.UTF8.GetString(_bytes, 0, _bytes.Length);
				default:
					throw new InvalidOperationException();
			}
		}

		public static bool operator ==(Sooid a, Sooid b)
		{
			return a.Equals(b);
		}
		public static bool operator !=(Sooid a, Sooid b)
		{
			return !(a == b);
		}

		public override string ToString()
		{
			return string.Format("{0}:{1}:{2}", _t, (byte)_dt, _DataToString());
		}

		public string ToString(string format, IFormatProvider formatProvider)
		{
			return ToString();
		}

		public int CompareTo(object obj)
		{
			if (!(obj is Sooid))
				throw new InvalidOperationException();
			return CompareTo((Sooid)obj);
		}

		/// <summary>
		/// Orders by type byte, then kind, then length, then bytes. A shorter id sorts first
		/// whatever its content.
		/// </summary>
		public int CompareTo(Sooid other)
		{
			if (_t < other._t) return -1;
			if (_t > other._t) return 1;
			if (_dt < other._dt) return -1;
			if (_dt > other._dt) return 1;
			return _Compare(_bytes, other._bytes);
		}

		public bool Equals(Sooid other)
		{
			return
				other._dt == _dt &&
				other._t == _t &&
				((_bytes == null && other._bytes == null) ||
				(_bytes != null && other._bytes != null && _Compare(_bytes, other._bytes) == 0))
				;
		}

		int _Compare(byte[] b1, byte[] b2)
		{
			if (b1.Length < b2.Length)
				return -1;
			if (b1.Length > b2.Length)
				return 1;

			for (int i = 0; i < b1.Length; i++)
			{
				if (b1[i] < b2[i])
					return -1;
				if (b1[i] > b2[i])
					return 1;
			}

			return 0;
		}

		public override bool Equals(object obj)
		{
			if (!(obj is Sooid))
				return false;
			else
				return this.Equals((Sooid)obj);
		}

		public int GetSafeHashCode()
		{
			if (1 == _hashashcode) return _hashcode; // will be set only if we actually have data
			int c = (byte)_dt;
			// The type byte goes into bits 8-15, and data bytes are XORed in at byte positions
			// cycling 2, 3, 0, 1.
			c |= _t << 8;
			int cz = 2;
			foreach (byte b in _bytes)
			{
				c ^= b << 8 * cz;
				cz = (cz + 1) % 4;
			}
			_hashashcode = 1; // don't calc next time
			_hashcode = c;
			return c;
		}

		public override int GetHashCode()
		{
			return GetSafeHashCode();
		}

		/// <summary>
		/// Unlike ToString, this does not throw for default(Sooid), whose byte array is null.
		/// </summary>
		public string ToStringSafe()
		{
			if (_bytes == null)
				return "<uninitialized>";
			return ToString();
		}
	}
}
