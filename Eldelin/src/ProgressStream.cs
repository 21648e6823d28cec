/*
 * Wraps another stream and passes every call through to it, raising ProgressChanged to report how
 * far through the stream's length the position has moved. Progress is the position divided by a
 * length read once in the constructor. For a stream that cannot seek, the position is counted from
 * the bytes read and written instead. The event fires only after a change of more than 5% since
 * the last report.
 */
using System.IO;
using System;

namespace Eldelin {
    public class ProgressStream : Stream {
        Stream _from;
        double _lastprogress;

        long _len;
        bool _trackpos;
        long _pos;

        /// <summary>
        /// Length is read once here, so the wrapped stream must support Length even when it cannot
        /// seek. Later changes in length do not change the divisor Progress uses.
        /// </summary>
        public ProgressStream(Stream from) {
            _from = from;
            _len = _from.Length;
            _trackpos = !from.CanSeek;
        }

        /// <summary>
        /// The change is measured from the last reported value. After a report at 0.10, a value of
        /// 0.14 raises nothing and 0.16 raises the event.
        /// </summary>
        void _UpdatePosition() {
            if (ProgressChanged != null) {
                double newprog = Progress;
                if (Math.Abs(newprog - _lastprogress) > 0.05) {
                    ProgressChanged(this, newprog);
                    _lastprogress = newprog;
                }
            }
        }

        public double Progress {
            get {
                // A zero length makes the division give NaN or infinity rather than throw.
                return (_trackpos ? _pos : this.Position)/ (double)_len;
            }
        }

        public event StreamProgressDelegate ProgressChanged;
        #region Stream Members

        public override bool CanRead {
            get { return _from.CanRead; }
        }

        public override bool CanSeek {
            get { return _from.CanSeek; }
        }

        public override bool CanWrite {
            get { return _from.CanWrite; }
        }

        public override void Flush() {
            _from.Flush();
        }

        public override long Length {
            get { return _from.Length; }
        }

        public override long Position {
            get {
                return _from.Position;
            }
            // Setting Position raises no event; the next read, write or seek reports the move.
            set {
                _from.Position = value;
            }
        }

        public override void SetLength(long value) {
            _from.SetLength(value);
        }

        public override int Read(byte[] buffer, int offset, int count) {
            int ret = _from.Read(buffer, offset, count);
            // Counts only the bytes actually returned, which can be fewer than count.
            if (_trackpos && ret >= 0) {
                _pos += ret;
            }
            _UpdatePosition();
            return ret;
        }

        public override long Seek(long offset, SeekOrigin origin) {
            long ret = _from.Seek(offset, origin);
            _UpdatePosition();
            return ret;
        }

        public override void Write(byte[] buffer, int offset, int count) {
            _from.Write(buffer, offset, count);
            // Writes add the full count, since Write has no return value to count from.
            if (_trackpos) {
                _pos += count;
            }
            _UpdatePosition();
        }
        #endregion
    }
}
