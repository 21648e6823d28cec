/*
 * Presents an HTTP resource as a read-only seekable stream. It fetches the resource in fixed-size
 * blocks with Range requests and caches them by block number in _blocks. A null entry means a
 * fetch is under way: readers wait on the monitor of _uri, and fetchers pulse it when they store a
 * block or give up. Read copies from cached blocks, fetches missing ones itself, then queues a
 * background fetch of the block ahead. After two failed fetches of a block the stream is dead:
 * Read throws IOException, and Position and Seek return 0.
 */
using System;
using System.Net;
using System.IO;
using System.Threading;
using System.Collections.Generic;

namespace Eldelin {
public class SeekableHttpStream : Stream {
    internal const int __defaultblocksize = 250000;
    private readonly int _blocksize;
    /// <summary>
    /// With lookahead one less than blocksize, the prefetched block is the one after the position,
    /// unless the position sits exactly at a block start. With 250000, position 100 prefetches
    /// block 1, and position 250000 also gives block 1, the current one.
    /// </summary>
    private readonly int _lookahead;
    private long _position;
    private int _contentlength = -1;
    private bool _dead;

    /// <summary>
    /// Milliseconds; used both as the request timeout and as the threshold for the slow-fetch
    /// warning.
    /// </summary>
    public virtual int Timeout {
	get {
	    return 8000;
	}
    }

    private Uri _uri;
    private Dictionary<int, byte[]> _blocks = new Dictionary<int, byte[]>();

    private int _mrumax = -1;
    private List<int> _mru = new List<int>();

    public SeekableHttpStream(String uri) : this(new Uri(uri), false, __defaultblocksize) {
    }
    public SeekableHttpStream(Uri uri) : this(uri, false, __defaultblocksize) {
    }
    public SeekableHttpStream(String uri, bool blockforlength) : this(new Uri(uri), blockforlength, __defaultblocksize) {
    }
    public SeekableHttpStream(String uri, int blocksize) : this(new Uri(uri), false, blocksize) {
    }
    public SeekableHttpStream(Uri uri, int blocksize) : this(uri, false, blocksize) {
    }
    public SeekableHttpStream(String uri, bool blockforlength, int blocksize) : this(new Uri(uri), blockforlength, blocksize) {
    }

    public SeekableHttpStream(Uri uri, bool blockforlength, int blocksize) {
	this._blocksize = blocksize;
	this._lookahead = this._blocksize - 1;
	this._uri = uri;

	// Raises the per-host connection limit to at least 20 so background block fetches can run in
	// parallel.
	if (ServicePointManager.FindServicePoint(this._uri).ConnectionLimit < 20) {
	    ServicePointManager.FindServicePoint(this._uri).ConnectionLimit = 20;
	}

	// Marked pending before the fetch starts, so an early Read waits for block 0 instead of
	// fetching it a second time.
	this._blocks[0] = null;
	WaitCallback getfirstblock = delegate(object state) {
	    var block = this._GetBytes(0, this._blocksize);
	    if (block == null) {
	    	block = this._GetBytes(0, this._blocksize);
	    }
	    if (block == null) {
	    	this._dead = true;
		    Monitor.Enter(this._uri);
		    Monitor.Pulse(this._uri);
		    Monitor.Exit(this._uri);
	    }
	    Monitor.Enter(this._uri);
	    this._blocks[0] = block;
	    Monitor.Pulse(this._uri);
	    Monitor.Exit(this._uri);
	};

	// With blockforlength the constructor returns only after block 0 arrives, so Length is known
	// if the server sent Content-Range.
	if (blockforlength) {
	    getfirstblock(null);
	}
	else {
	    ThreadPool.QueueUserWorkItem(getfirstblock);
	}
    }

    public int MruMax {
	set {
	    this._mrumax = value;
	}
	get {
	    return this._mrumax;
	}
    }    

    /// <summary>
    /// Keeps _mru in use order, newest last; -1 turns this off. Once the list holds more than
    /// MruMax entries it is cut to the two newest. With MruMax 3 and [a,b,c], using d evicts a and
    /// b and leaves [c,d]. Evicted blocks are fetched again on the next read.
    /// </summary>
    public void _Used(int blocknum) {
	if (-1 == this._mrumax)  {
	    return ;
	}
	lock (this._uri) {
	    if (this._mru.Contains(blocknum)) this._mru.Remove(blocknum);
	    this._mru.Add(blocknum);
	    if (this._mru.Count > this._mrumax) {
		for (var tidx = 0; tidx < this._mru.Count - 2; ++tidx) {
		    if (null != this._blocks[this._mru[tidx]]) {
			this._blocks.Remove(this._mru[tidx]);
		    }
		    this._mru.RemoveAt(tidx--);
		}
	    }
	}
    }

    public override bool CanRead {
	get {
	    return true;
	}
    }

    public override bool CanSeek {
	get {
	    return true;
	}
    }

    public override bool CanWrite {
	get {
	    return false;
	}
    }

    public override void Flush() {
    }

    public override long Length {
	get {
	    return this._contentlength;
	}
    }

    public override long Position {
	get {
	    if (this._dead) {
		return 0;
	    }
	    return this._position;
	}
	set {
	    this._position = value;
	}
    }

    /// <summary>
    /// Returns an empty array when start is at or past the known length. Returns null on a
    /// WebException, a missing Content-Length or a body that ends early, and callers then retry once.
    /// </summary>
    private byte[] _GetBytes(int start, int count) {
	DateTime before = DateTime.Now;
		try {
		    HttpWebRequest req = (HttpWebRequest) System.Net.WebRequest.Create(this._uri);
		    req.Timeout = Timeout;
		    var end = start + count;
		    // Clamps the range to the known length; AddRange takes an inclusive end, hence end -
		    // 1.
		    if (-1 != this._contentlength && end > this._contentlength) {
				end = this._contentlength;
		    }
		    if (end <= start) {
				return new byte[0];
		    }
		    req.AddRange(start, end - 1);
			req.UserAgent = "Eldelin";
		    HttpWebResponse resp = (HttpWebResponse) req.GetResponse();
		    try {
				foreach (var key in resp.Headers.Keys) {
				    if ("Content-Range" == (string) key) {
						var range = resp.Headers.Get((string) key);
						// A header such as "bytes 0-249999/1234567" gives 1234567 as the total
						// length.
						this._contentlength = Int32.Parse(range.Split(new char[] {'/'})[1]);
				    }
				}
				
				var stream = resp.GetResponseStream();
				var contentlength = (int) resp.ContentLength;
				if (-1 == contentlength) {
				    return null;
				}
				var ret = new byte[contentlength];
				// The response stream may return fewer bytes per call, so reading loops. If it
				// ends early, the partial block is discarded and null is returned.
				while (contentlength > 0) {
				    int read = stream.Read(ret, (int) resp.ContentLength - contentlength, contentlength);
				    if (0 == read) {
						return null;
				    }
				    contentlength -= read;
				}

				DateTime after = DateTime.Now;
				if ((after - before).TotalMilliseconds > Timeout) {
				    Debug.WriteWarning("HTTP Fetch took too long: " +
						       (after - before).TotalMilliseconds + "ms for " + this._uri);
				}
					
				return ret;
		    }
		    finally {
				resp.Close();
		    }
		}
		catch ( WebException e) {
				DateTime after = DateTime.Now;
			Debug.WriteWarning("HTTP Fetch took: " + (after - before).TotalMilliseconds + "ms to fail for " +
				    this._uri.OriginalString +" " + this._uri + " " + this._uri.UserEscaped + " " + this._uri.IsWellFormedOriginalString());
			Debug.WriteDebug(e.ToString());
			
		    return null;
		}
    }
    
    /// <summary>
    /// Returns the number of bytes actually copied, which is less than count at the end of the
    /// resource.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) {
	if (this._dead) {
	    throw new System.IO.IOException();
	}
	var curposition = this._position;
	var remaining = (long) count;

	while (remaining > 0) {
	    var blocknum = (int) curposition / this._blocksize;
	    int blockknown;
	    byte[] bytes;
	    lock (this._uri) {
		    blockknown = this._blocks.ContainsKey(blocknum) ? 1 : 0;
	    }
	    if (1 == blockknown) {
		Monitor.Enter(this._uri);
		bytes = this._blocks[blocknum];
		// A null block is being fetched elsewhere; wait for a pulse and check again, throwing if
		// that fetch gave up.
		while (null == bytes) {
		    Monitor.Wait(this._uri);
		    if (this._dead) {
			Monitor.Exit(this._uri);
			throw new System.IO.IOException();
		    }
		    bytes = this._blocks[blocknum];
		}
		Monitor.Exit(this._uri);
		this._Used(blocknum);
		var position = (int) curposition % this._blocksize;
		if (!(0 == bytes.Length) && position != bytes.Length) {
		    while (position < bytes.Length && remaining > 0) {
				buffer[offset++] = bytes[position];
				--remaining;
				++curposition;
				++position;
		    }
		    continue ;
		}
		// Reached on an empty block or at a block's end, which is the end of the data, so count
		// drops by what was not copied. With 30 bytes left in a short last block and count 100,
		// the loop copies 30, lands here, and returns 30.
		count -= (int) remaining;
		remaining = 0;
		continue ;
	    }
	    
	    // Unknown blocks are fetched synchronously with one retry; a second failure marks the
	    // stream dead.
	    bytes = this._GetBytes(blocknum * this._blocksize, this._blocksize);
	    if (null == bytes) {
		    bytes = this._GetBytes(blocknum * this._blocksize, this._blocksize);
	    }
	    if (null == bytes) {
		    this._dead = true;
		    throw new System.IO.IOException();
	    }
	    Monitor.Enter(this._uri);
	    this._blocks[blocknum] = bytes;
	    Monitor.Exit(this._uri);
	    // A block shorter than blocksize is the last one, so remaining is capped at its length
	    // before the known-block path above copies from it.
	    if (bytes.Length < this._blocksize && remaining > bytes.Length) {
		count -= (int) remaining - bytes.Length;
		remaining = bytes.Length;
	    }
	    continue ;
	}
	this._position = curposition;
	// Queues the block ahead only once, marking it null first so no second fetch is queued and
	// readers wait for it.
	var nextblocknum = (int) (this._position + this._lookahead) / this._blocksize;
	
	bool haveblock;
	lock (this._uri) {
	    haveblock = this._blocks.ContainsKey(nextblocknum);
	}
	if (!haveblock) {
	    lock (this._uri) {
		    this._blocks[nextblocknum] = null;
	    }
	    ThreadPool.QueueUserWorkItem(
		    delegate(object a) {
			byte[] bytes = this._GetBytes(nextblocknum * this._blocksize, this._blocksize);
			if (null == bytes) {
			    bytes = this._GetBytes(nextblocknum * this._blocksize, this._blocksize);
			}
			// Pulses so that readers waiting on this block wake, see _dead and throw.
			if (null == bytes) {
			    this._dead = true;
			    Monitor.Enter(this._uri);
			    Monitor.Pulse(this._uri);
			    Monitor.Exit(this._uri);
			    return ;
			}
			Monitor.Enter(this._uri);
			this._blocks[nextblocknum] = bytes;
			Monitor.Pulse(this._uri);
			Monitor.Exit(this._uri);
		    }, null);
	    
	}
	return count;
    }

    public override long Seek(long offset, System.IO.SeekOrigin origin) {
	if (this._dead) {
	    return 0;
	}
	switch (origin) {
	case System.IO.SeekOrigin.Begin:
	    this._position = offset;
	    break;
	case System.IO.SeekOrigin.Current:
	    this._position += offset;
	    break;
	// Seeking from the end is not supported; Begin and Current set the position without bounds
	// checks.
	case System.IO.SeekOrigin.End:
	    throw new InvalidOperationException();
	default:
	    throw new ArgumentException("origin");
	}
	return this._position;
    }

    public override void SetLength(long value) {
	throw new InvalidOperationException();
    }

    public override void Write(byte[] buffer, int offset, int count) {
	throw new InvalidOperationException();
    }
}
}
