/*
 * Public fields only: name, document version, data type, element byte length, a scalar-data-read
 * flag and one field per value kind.
 */
using System;

namespace FSE
{

	internal class ReaderState
	{
		public ReaderState()
		{
		}

		public string Name;
		public uint DocumentVersion;
		public DataType DataType;
		public bool AlreadyReadScalarData;
		public uint ElementLengthInBytes;

		public int v_int32;
		public long v_int64;
		public double v_double;
		public Guid v_guid;
        public Sooid v_sooid;
		public string v_string;
		public byte[] v_bytes;
	}
}
