/*
 * Receives a file sent in chunks over IPNP commands. Listener answers the three commands of a
 * transfer, start, data and done, keeps one Get per generated file id, and replies to the sender
 * with a status each time. Get holds a single transfer: it copies each chunk into a buffer of the
 * announced size at its offset, reports progress, and raises Completed on done or Failed on a
 * malformed packet or two seconds without data. Either event removes the transfer from Listener's
 * table.
 */
using System;

namespace Eldelin.IFTP
{
    public class Get
    {
        /// <summary>
        /// Inactivity limit in milliseconds for a one-shot timer (period -1) that each data packet
        /// restarts.
        /// </summary>
        private const int TIMEOUT = 2 * 1000;

        private System.Threading.Timer _timer;
        private string _fileid;
        private string _reason;
        private string _filename;
        private ulong _size;
        private byte[] _buf;
        private int _lastpct;

        private void stoptimer(){ _timer.Change( -1, -1 ); }
        private void resettimer(){ _timer.Change( TIMEOUT, -1 ); }
       
        /// <summary>
        /// The timer starts here, so the first data packet must arrive within two seconds of the
        /// start command. A null size parses to 0; a malformed one makes Convert.ToUInt64 throw,
        /// which Listener answers with an error status.
        /// </summary>
        public Get( IPNP.CommandItem cmd )
        {
            _timer = new System.Threading.Timer( ev_expire, null, TIMEOUT, -1 );

            _fileid = UID.EncodeGUID( System.Guid.NewGuid() ); 
            _reason = cmd.GetParam( "reason" );
            _filename = cmd.GetParam( "filename" );
            _size = Convert.ToUInt64( cmd.GetParam( "size" ) );
            _lastpct = 0;
        }

        /// <summary>
        /// Allocated on first use at the announced size, so an accepted transfer holds the whole
        /// file in memory.
        /// </summary>
        private byte[] buffer()
        {
            if( _buf == null ) {
                _buf = new byte[ _size ];
            }
            return _buf;
        }

        /// <summary>
        /// False makes Listener reply abort. A packet missing offset or data stops the timer and
        /// raises Failed; a chunk reaching past the announced size is dropped with the timer still
        /// running, so the transfer times out unless more data follows.
        /// </summary>
        public bool Data( IPNP.CommandItem cmd )
        {
            resettimer();
            string soffset = cmd.GetParam( "offset" );
            byte[] data = cmd.GetParamByteArray( "data" );
            if (soffset == null || data == null) {
                stoptimer();
                if( Failed != null ) {
                    Failed("bad data packet");
                }
                return false;
            }
            ulong offset = Convert.ToUInt64( soffset );
            if( offset + (ulong)data.Length <= _size ) {
                byte[] buf = buffer();
                Array.Copy( data, 0, buf, (long)offset, data.Length );
                // Share of the file covered up to this chunk's end: size 4096, offset 1024 and
                // 1024 bytes give 100 * 2048 / 4096 = 50. Progress fires only when the value
                // changes.
                int pct = (int)(100.0 * ((double)offset + data.Length) / buf.Length);
                if(pct != _lastpct){
                    _lastpct = pct;
                    if( Progress != null ) {
                        Progress( pct );
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Does not check how many bytes arrived; it stops the timer, raises Completed and always
        /// returns true.
        /// </summary>
        public bool Done( IPNP.CommandItem cmd )
        {
            stoptimer();
            if( Completed != null ) {
                Completed(  );
            }
            return true;
        }

        public delegate void ProgressHandler(int pct);
        public event ProgressHandler Progress;
        public delegate void CompletedHandler();
        public event CompletedHandler Completed;
        public delegate void FailedHandler( string reason );
        public event FailedHandler Failed;

        /// <summary>
        /// Called on a thread-pool thread by the timer, and reports the reason "timeout".
        /// </summary>
        private void ev_expire(object o){
            stoptimer();
            if( Failed != null ) {
                Failed( "timeout" );
            }
        }

        public string FileId{ get{ return _fileid; } }
        public string Reason{ get{ return _reason; } }
        public string FileName{ get{ return _filename; } }
        public ulong Size{ get{ return _size; } }
        public Byte[] Buffer{ get{ return buffer(); } }
        public override string ToString()
        {
            return String.Format( "FileId: {0}, Reason: {1}, FileName: {2}, Size: {3}", _fileid, _reason, _filename, _size );
        }
    }
    /// <summary>
    /// Subclasses decide in OnNewFile whether to take each announced file; true stores the Get and
    /// tells the sender to continue.
    /// </summary>
    public abstract class Listener
    {
        abstract protected bool OnNewFile( Get g );

        private IPNP.Device _mydev = new IPNP.Device( System.Guid.NewGuid() );
        private System.Collections.Generic.Dictionary<string, Get> _gets = new System.Collections.Generic.Dictionary<string, Get>();

        /// <summary>
        /// Registers a device id generated here with IPNP.IO and starts it; every reply is sent
        /// from that id.
        /// </summary>
        public Listener( IPNP.Device dev )
        {
            IPNP.IO.IncomingMessage += ev_IPNPMessage;
            IPNP.IO.AddDeviceID( _mydev );
            IPNP.IO.Init();
        }

        private void ev_IPNPMessage( System.Guid transaction_id, System.Net.IPAddress src_addr, IPNP.Serial src_serial, IPNP.Device src_devid, IPNP.Device dest_devid, IPNP.Items items )
        {
            foreach( var item in items ) {
                if(item is IPNP.CommandItem ) {
                    IPNP.CommandItem cmd = (IPNP.CommandItem)item;
                    switch(cmd.Command ) {
                    // Removal handlers are attached before OnNewFile runs. Removing an absent id,
                    // as when a rejected transfer's timer later expires, leaves the table
                    // unchanged.
                    case "eldelin.iftp.start":{
                        IPNP.CommandResponseItem r = new IPNP.CommandResponseItem();
                        try{
                            Get g = new Get( cmd );
                            g.Failed += (reason) => {
                                try{
                                    _gets.Remove( g.FileId );
                                }catch{
                                }
                            };
                            g.Completed += () => {
                                try{
                                    _gets.Remove( g.FileId );
                                }catch{
                                }
                            };
                            if( OnNewFile( g ) ) {
                                _gets[ g.FileId ] = g;
                                r.SetResponse( "status", "continue" );
                                r.SetResponse( "fileid", g.FileId );
                            } else {
                                r.SetResponse( "status", "reject" );
                            }
                        }catch{
                            r.SetResponse( "status", "error" );
                        }
                        IPNP.IO.Respond( transaction_id, _mydev, src_serial, src_devid, new IPNP.Items( new IPNP.IItem[]{ r } ) );
                    }break;
                    // Ids not in the table, including transfers already finished or failed, get
                    // "error"; Data returning false becomes "abort".
                    case "eldelin.iftp.data":{
                        IPNP.CommandResponseItem r = new IPNP.CommandResponseItem();
                        try{
                            Get g;
                            if( _gets.TryGetValue( cmd.GetParam( "fileid" ), out g ) ) {
                                if( g.Data( cmd ) ) {
                                    r.SetResponse( "status", "continue" );
                                }else{
                                    r.SetResponse( "status", "abort" );
                                }
                            }else{
                                r.SetResponse( "status", "error" );
                            }
                        }catch{
                            r.SetResponse( "status", "error" );
                        }
                        IPNP.IO.Respond( transaction_id, _mydev, src_serial, src_devid, new IPNP.Items( new IPNP.IItem[]{ r } ) );
                    }break;
                    // Completed removes the transfer, so a repeated done for the same id gets
                    // "error".
                    case "eldelin.iftp.done":{
                        IPNP.CommandResponseItem r = new IPNP.CommandResponseItem();
                        try{
                            Get g;
                            if( _gets.TryGetValue( cmd.GetParam( "fileid" ), out g ) ) {
                                g.Done( cmd );
                                r.SetResponse( "status", "ok" );
                            }else{
                                r.SetResponse( "status", "error" );
                            }
                        }catch{
                            r.SetResponse( "status", "error" );
                        }
                        IPNP.IO.Respond( transaction_id, _mydev, src_serial, src_devid, new IPNP.Items( new IPNP.IItem[]{ r } ) );
                    }break;
                    }
                }
            }
        }
    }
}
