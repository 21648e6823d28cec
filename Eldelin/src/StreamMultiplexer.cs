/*
 * Presents two streams as one: reads go to the first stream and writes go to the second. The
 * combined stream cannot seek and reports no length or position.
 */
using System.IO;
using System;

namespace Eldelin {

    public class StreamMultiplexer : Stream {
        Stream _read;
        Stream _write;
        public StreamMultiplexer(Stream read, Stream write) {
            _read = read;
            _write = write;
        }

        /// <summary>
        /// Reports read and write support as true whatever the inner streams report.
        /// </summary>
        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        /// <summary>
        /// Flushes the write side first, then the read side.
        /// </summary>
        public override void Flush() {
            _write.Flush();
            _read.Flush();
        }

        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override long Seek(long offset, SeekOrigin origin) {
            throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count) {
            return _read.Read(buffer, offset, count);
        }

        public override void SetLength(long value) {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count) {
            _write.Write(buffer, offset, count);
        }
    }
}
