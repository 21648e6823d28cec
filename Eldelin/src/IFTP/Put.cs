/*
 * Sends a file to a device as the counterpart of Listener: a start command with name, size and
 * reason, then data commands of up to 1024 bytes, then a done command. Each step is sent only
 * after the previous reply says to go on, so one chunk is in flight at a time. A 90-second timer,
 * restarted by every reply, ends the transfer with Failed; Close stops the timer and marks the
 * transfer completed so late replies are ignored.
 */
using System;
using System.IO;
using System.Threading;

namespace Eldelin.IFTP
{
    public class Put
    {
        private const int TIMEOUT = 90 * 1000;

        private IPNP.Serial _serial;
        private IPNP.Device _dev;
        private long _offset;
        private Stream _f;
        private string _fileid;
        private DateTime _starttime;
        private Timer _timer;
        private bool _completed;
        private string _reason;
        private string _filename;
        private long _filesize;
        /// <summary>
        /// Device id registered with IPNP.IO by each constructor; every transaction is sent from
        /// it.
        /// </summary>
        private IPNP.Device _mydev = new IPNP.Device( Guid.NewGuid() );
        private byte[] _buf = new Byte[ 1024 ];

        /// <summary>
        /// Opens the file and takes its size from disk. The timer is already running when this
        /// returns, so Start must follow within 90 seconds.
        /// </summary>
        public Put( IPNP.Serial serial, IPNP.Device dev, string filename, string reason )
        {
            IPNP.IO.AddDeviceID( _mydev );
            IPNP.IO.Init(  );
            _timer = new Timer( ev_expire, null, TIMEOUT, -1 );

            _serial = serial;
            _dev = dev;
            _f = File.OpenRead( filename );
            _filename = filename;
            _filesize = new FileInfo( filename ).Length;
            _starttime = DateTime.Now;
            _reason = reason;
        }

        /// <summary>
        /// Uses a caller-supplied stream and size; Close closes that stream.
        /// </summary>
        public Put( IPNP.Serial serial, IPNP.Device dev, Stream filestream, string filename, long filesize, string reason )
        {
            IPNP.IO.AddDeviceID( _mydev );
            IPNP.IO.Init( );
            _timer = new Timer( ev_expire, null, TIMEOUT, -1 );

            _serial = serial;
            _dev = dev;
            _f = filestream;
            _filename = filename;
            _filesize = filesize;
            _starttime = DateTime.Now;
            _reason = reason;
        }

        public void Start()
        {
            IPNP.Items items = new IPNP.Items();
            IPNP.CommandItem cmd;
            items.Add( cmd = new IPNP.CommandItem( "eldelin.iftp.start" ) );
            cmd.SetParam( "reason", _reason );
            cmd.SetParam( "filename", Path.GetFileName( _filename ) );
            cmd.SetParam( "size", _filesize.ToString() );
            // A reply other than continue, or one without a file id, ends with Failed. Later
            // commands go to the device and serial this reply came from instead of those passed to
            // the constructor.
            IPNP.Transaction t = new IPNP.Transaction( _mydev, _serial, _dev, items, ( src_serial, src_devid, citems) => {
                if (_completed) {
                    return;
                }
                resettimer();
                IPNP.CommandResponseItem item = citems.GetCommandResponseItem();
                if (item != null) {
                    if (item.GetResponse("status") != "continue") {
                        Close("In response to start transfer, got: " + (item.GetResponse("status") ?? "(null)"));
                    }
                    else
                    {
                        _fileid = item.GetResponse("fileid");
                        if (_fileid == null)
                        {
                            Close("In response to start transfer, got invalid pkt (fileid missing)");
                        }
                        else
                        {
                            _dev = src_devid;
                            _serial = src_serial;
                            Transmit();
                        }
                    }
                }
            } );
            t.Send();
        }

        /// <summary>
        /// Failed is raised only when a reason is given; cleanup runs either way.
        /// </summary>
        private void Close( string err )
        {
            if (err != null && Failed != null) {
                Failed( err );
            }
            Close();
        }

        /// <summary>
        /// Can run again: the timer change repeats and the stream, already null, is skipped.
        /// </summary>
        public void Close()
        {
            stoptimer();
            _completed = true;
            if( _f != null ) {
                _f.Close();
                _f = null;
            }
        }

        private void stoptimer(){ _timer.Change( -1, -1 ); }
        private void resettimer(){ _timer.Change( TIMEOUT, -1 ); }
        private void ev_expire(object o){
            stoptimer();
            Close("Timed out");
        }

        public delegate void ProgressHandler(long bytes_sent);
        public event ProgressHandler Progress;
        public delegate void CompletedHandler(long size, TimeSpan duration);
        public event CompletedHandler Completed;
        public delegate void FailHandler(string reason);
        public event FailHandler Failed;

        /// <summary>
        /// Reads the next chunk from the stream's current position. A read of 0 means end of
        /// stream: the stream is closed and done reports the acknowledged byte count as size; an ok
        /// reply raises Completed with that count and the time since construction.
        /// </summary>
        private void Transmit()
        {
            IPNP.Items items = new IPNP.Items();
            int read = _f.Read( _buf, 0, _buf.Length );
            IPNP.CommandItem cmd;
            if( read == 0 ) {
                _f.Close(  ); _f = null;

                items.Add( cmd = new IPNP.CommandItem( "eldelin.iftp.done" ) );
                cmd.SetParam( "fileid", _fileid );
                cmd.SetParam( "size", _offset.ToString() );

                IPNP.Transaction t = new IPNP.Transaction( _mydev, _serial, _dev, items, ( src_serial, src_devid, citems) => {
                        if (_completed){ return; }
                        resettimer();
                        IPNP.CommandResponseItem item = citems.GetCommandResponseItem();
                        if (item != null) {
                            if (item.GetResponse("status") != "ok") {
                                Close("In response to complete transfer, got: "+(item.GetResponse("status")??"(null)"));
                            }
                            else
                            {
                                _dev = src_devid;
                                _serial = src_serial;
                                if( Completed != null ) {
                                    Completed( _offset, DateTime.Now.Subtract( _starttime ) );
                                }
                                Close();
                            }
                        }
                });

                t.Send(  );
                return;
            }
            // The offset sent is that of the chunk's first byte, and _offset advances only on
            // continue: a 2500-byte file goes as 1024 bytes at 0, 1024 at 1024 and 452 at 2048,
            // then done reports 2500.
            items.Add( cmd = new IPNP.CommandItem( "eldelin.iftp.data" ) );
            cmd.SetParam( "fileid", _fileid );
            cmd.SetParam( "offset", _offset.ToString() );
            cmd.SetParam( "data", _buf, read );

            IPNP.Transaction t2 = new IPNP.Transaction( _mydev, _serial, _dev, items, ( src_serial, src_devid, citems) => {
                    if (_completed){ return; }
                    resettimer();
                    IPNP.CommandResponseItem item = citems.GetCommandResponseItem();
                    if (item != null) {
                        if (item.GetResponse("status") != "continue") {
                            Close("In response to data transfer, got: "+(item.GetResponse("status")??"(null)"));
                        }
                        else
                        {
                            _dev = src_devid;
                            _serial = src_serial;
                            _offset += read;
                            if( Progress != null ) {
                                Progress( _offset );
                            }
                            // The next chunk is read from inside this reply callback.
                            Transmit();
                        }
                    }
            } );

            t2.Send(  );
        }
    }
}
