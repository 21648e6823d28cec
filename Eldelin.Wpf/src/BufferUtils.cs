/*
 * Wraps a byte array in a Buffer that reads and writes 8, 16 and 32-bit integers at a byte offset,
 * in big-endian order for the b suffix and little-endian order for the l suffix, and sets, clears
 * and tests single bits inside those integers. BufferUtils makes buffers: create gives a
 * zero-filled one, and sub and copy give new arrays, so later writes to the result never reach the
 * source. No accessor checks bounds itself, so an offset that runs past the end throws
 * IndexOutOfRangeException.
 */
using System;

namespace Eldelin {
    public class BufferUtils
    {
        public Buffer create(int sz) {
            return new Buffer( new byte[sz] );
        }

        /// <summary>
        /// Copies len bytes from idx into a new array, so idx 2 and len 3 on a 10-byte buffer take
        /// bytes 2, 3 and 4. A negative idx or len, or an idx + len past the source length, throws.
        /// </summary>
        public Buffer sub (Buffer b, int idx, int len) {
            byte[] dst = new byte[len];
            Array.Copy(b._buf, idx, dst, 0, len);
            return new Buffer(dst);
        }

        public Buffer copy(Buffer b) {
            byte[] dst = new byte[b._buf.Length];
            Array.Copy(b._buf, dst, b._buf.Length);
            return new Buffer(dst);
        }
    }

    public class Buffer
    {
        /// <summary>
        /// The backing array. The constructor stores the reference it is given without copying it.
        /// </summary>
        internal byte[] _buf;

        internal Buffer(byte[] buf) {
            _buf = buf;
        }

        /// <summary>
        /// Decodes the whole array as UTF-8, so trailing zero bytes come out as '\0' characters in
        /// the string.
        /// </summary>
        public string to_string() {
            return System.Text.Encoding.UTF8.GetString(_buf);
        }

        public int length {
            get { return _buf.Length; }
        }

        public byte get_i8(int idx) {
            return _buf[idx];
        }

        public void set_i8(int idx, byte b) {
            _buf[idx] = b;
        }

        /// <summary>
        /// The byte at idx is the high byte, so bytes 0x12, 0x34 give 0x1234, which is 4660.
        /// </summary>
        public short get_i16b(int idx) {
            return (short) ((_buf[idx]<<8) | (_buf[idx+1]));
        }

        /// <summary>
        /// Reads the same two bytes with the low byte first, so 0x12, 0x34 give 0x3412.
        /// </summary>
        public short get_i16l(int idx) {
            return (short) ((_buf[idx+1]<<8) | (_buf[idx]));
        }

        /// <summary>
        /// Stores the high byte at idx, so 0x1234 is written as 0x12 and then 0x34.
        /// </summary>
        public void set_i16b(int idx, short v) {
            _buf[idx]   = (byte) (v>>8);
            _buf[idx+1] = (byte) (v & 0xff);
        }

        public void set_i16l(int idx, short v) {
            _buf[idx+1] = (byte) (v>>8);
            _buf[idx]   = (byte) (v & 0xff);
        }

        /// <summary>
        /// Combines the four bytes from high to low in int arithmetic. A first byte of 0x80 or more
        /// sets the sign bit, so 0x80, 0, 0, 1 gives -2147483647.
        /// </summary>
        public int get_i32b(int idx) {
            return ((_buf[idx]<<24) | (_buf[idx+1]<<16) | (_buf[idx+2]<<8) | _buf[idx+3]);
        }

        public int get_i32l(int idx) {
            return ((_buf[idx+3]<<24) | (_buf[idx+2]<<16) | (_buf[idx+1]<<8) | (_buf[idx]));
        }

        public void set_i32b(int idx, int v) {
            _buf[idx]   = (byte) (v>>24);
            _buf[idx+1] = (byte) ((v>>16) & 0xff);
            _buf[idx+2] = (byte) ((v>>8) & 0xff);
            _buf[idx+3] = (byte) (v & 0xff);
        }

        public void set_i32l(int idx, int v) {
            _buf[idx+3] = (byte) (v>>24);
            _buf[idx+2] = (byte) ((v>>16) & 0xff);
            _buf[idx+1] = (byte) ((v>>8) & 0xff);
            _buf[idx]   = (byte) (v & 0xff);
        }

        public void set_flag_i8 (int idx, int bit) {
            _buf[idx] |= (byte) (1<<bit);
        }

        /// <summary>
        /// The bit number counts from the least significant bit of the 16-bit value, so the layout
        /// decides which byte it falls in. Bit 9 sets mask 0x02 in the byte at idx here, but in the
        /// byte at idx+1 in set_flag_i16l.
        /// </summary>
        public void set_flag_i16b (int idx, int bit) {
            if( bit < 8 ) {
                _buf[idx+1] |= (byte) (1<<bit);
            }
            else {
                _buf[idx] |= (byte) (1<<(bit-8));
            }
        }

        public void set_flag_i16l (int idx, int bit) {
            if( bit < 8 ) {
                _buf[idx] |= (byte) (1<<bit);
            }
            else {
                _buf[idx+1] |= (byte) (1<<(bit-8));
            }
        }

        /// <summary>
        /// In big-endian order bits 0-7 sit in the last of the four bytes, and bit 25 becomes mask
        /// 0x02 in the byte at idx.
        /// </summary>
        public void set_flag_i32b (int idx, int bit) {
            if( bit < 8 ) {
                _buf[idx+3] |= (byte) (1<<bit);
            }
            else if( bit < 16 ) {
                _buf[idx+2] |= (byte) (1<<(bit-8));
            }
            else if( bit < 24 ) {
                _buf[idx+1] |= (byte) (1<<(bit-16));
            }
            else {
                _buf[idx] |= (byte) (1<<(bit-24));
            }
        }

        public void set_flag_i32l (int idx, int bit) {
            if( bit < 8 ) {
                _buf[idx] |= (byte) (1<<bit);
            }
            else if( bit < 16 ) {
                _buf[idx+1] |= (byte) (1<<(bit-8));
            }
            else if( bit < 24 ) {
                _buf[idx+2] |= (byte) (1<<(bit-16));
            }
            else {
                _buf[idx+3] |= (byte) (1<<(bit-24));
            }
        }

        /// <summary>
        /// ANDs with the inverted mask so the other seven bits are kept. Clearing a bit that is
        /// already clear changes nothing.
        /// </summary>
        public void clear_flag_i8 (int idx, int bit) {
            _buf[idx] &= (byte) ~(1<<bit);
        }

        public void clear_flag_i16b (int idx, int bit) {
            if( bit < 8 ) {
                _buf[idx+1] &= (byte) ~(1<<bit);
            }
            else {
                _buf[idx] &= (byte) ~(1<<(bit-8));
            }
        }

        public void clear_flag_i16l (int idx, int bit) {
            if( bit < 8 ) {
                _buf[idx] &= (byte) ~(1<<bit);
            }
            else {
                _buf[idx+1] &= (byte) ~(1<<(bit-8));
            }
        }

        public void clear_flag_i32b (int idx, int bit) {
            if( bit < 8 ) {
                _buf[idx+3] &= (byte) ~(1<<bit);
            }
            else if( bit < 16 ) {
                _buf[idx+2] &= (byte) ~(1<<(bit-8));
            }
            else if( bit < 24 ) {
                _buf[idx+1] &= (byte) ~(1<<(bit-16));
            }
            else {
                _buf[idx] &= (byte) ~(1<<(bit-24));
            }
        }

        public void clear_flag_i32l (int idx, int bit) {
            if( bit < 8 ) {
                _buf[idx] &= (byte) ~(1<<bit);
            }
            else if( bit < 16 ) {
                _buf[idx+1] &= (byte) ~(1<<(bit-8));
            }
            else if( bit < 24 ) {
                _buf[idx+2] &= (byte) ~(1<<(bit-16));
            }
            else {
                _buf[idx+3] &= (byte) ~(1<<(bit-24));
            }
        }

        /// <summary>
        /// Bits 8 to 31 give a mask that lies outside the byte, so for them the result is false.
        /// </summary>
        public bool test_flag_i8 (int idx, int bit) {
            return ((_buf[idx]) & (1<<bit)) != 0;
        }

        public bool test_flag_i16b (int idx, int bit) {
            if( bit < 8 )
                return ((_buf[idx+1]) & (1<<bit)) != 0;
            else
                return ((_buf[idx]) & (1<<(bit-8))) != 0;
        }

        public bool test_flag_i16l (int idx, int bit) {
            if( bit < 8 )
                return ((_buf[idx]) & (1<<bit)) != 0;
            else
                return ((_buf[idx+1]) & (1<<(bit-8))) != 0;
        }

        public bool test_flag_i32b (int idx, int bit) {
            if( bit < 8 ){
                return ((_buf[idx+3]) & (1<<bit)) != 0;
            }
            else if( bit < 16 ){
                return ((_buf[idx+2]) & (1<<(bit-8))) != 0;
            }
            else if( bit < 24 ){
                return ((_buf[idx+1]) & (1<<(bit-16))) != 0;
            }
            else {
                return ((_buf[idx]) & (1<<(bit-24))) != 0;
            }
        }

        public bool test_flag_i32l (int idx, int bit) {
            if( bit < 8 ){
                return ((_buf[idx]) & (1<<bit)) != 0;
            }
            else if( bit < 16 ){
                return ((_buf[idx+1]) & (1<<(bit-8))) != 0;
            }
            else if( bit < 24 ){
                return ((_buf[idx+2]) & (1<<(bit-16))) != 0;
            }
            else {
                return ((_buf[idx+3]) & (1<<(bit-24))) != 0;
            }
        }
    }
}
