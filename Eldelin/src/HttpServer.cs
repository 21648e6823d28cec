/*
 * Runs a small multithreaded HTTP/1.x server on a raw TCP listening socket. Start blocks in an
 * accept loop and hands each accepted socket to a pooled worker thread. That thread reads requests
 * from the connection one after another: it scans for the blank line that ends the headers, parses
 * the request line and headers, queues a response object so responses on one connection go out in
 * order, and dispatches to the event handler for the verb. Connection states, open requests and a
 * capped in-memory log are kept under locks and rendered as HTML at /debug/http for loopback
 * clients.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Diagnostics;

namespace Eldelin
{
    public sealed class HttpServer
        : IDisposable
    {
        /// <summary>
        /// Request id counter, incremented under __ridlock once per dispatched request and shown as
        /// "(rid)" in debug lines.
        /// </summary>
        long __rid;
        /// <summary>
        /// Guards __rid, __open, __logseq and _circularlog together, so a log entry, its sequence
        /// number and the open-request list stay consistent with each other.
        /// </summary>
        object __ridlock = new object();
        /// <summary>
        /// One descriptive line per request currently being dispatched; added before dispatch and
        /// removed in a finally block once the response is done.
        /// </summary>
        List<string> __open = new List<string>();
        /// <summary>
        /// Sequence number put at the front of each log entry, so entries keep their order even
        /// when their text is identical.
        /// </summary>
        long __logseq;

        public event HttpServerLogErrorCallback LogError;
        public event HttpServerLogMessageCallback LogMessage;

        /// <summary>
        /// Each verb has its own handler event; when a verb's event has no subscriber, _Dispatch
        /// answers 501 Not Implemented.
        /// </summary>
        public event HttpHandlerCallback HandleGet;
        public event HttpHandlerCallback HandlePut;
        public event HttpHandlerCallback HandleDelete;
        public event HttpHandlerCallback HandlePost;
        public event HttpHandlerCallback HandleHead;

        object _acceptsocklock = new object();
        /// <summary>
        /// Set once by Stop and never cleared, so a stopped server cannot be started again: Start
        /// returns at once when it sees this flag.
        /// </summary>
        bool _stopped;
        int _port;
        Socket _acceptsock;
        /// <summary>
        /// Incremented only by the accept loop in Start, which runs on a single thread, so it is
        /// read and bumped without a lock.
        /// </summary>
        int _connectionid;

        /// <summary>
        /// Newest entries sit at the front; LOG trims the tail so at most 2000 entries are kept.
        /// </summary>
        LinkedList<string> _circularlog = new LinkedList<string>();

        /// <summary>
        /// Idle workers waiting for a connection. Workers are created only when this list is empty
        /// and return to it after each connection, so the number of threads equals the peak number
        /// of simultaneous connections.
        /// </summary>
        LinkedList<_HttpWorkerThread> _threadpool = new LinkedList<_HttpWorkerThread>();
        object _threadpoollock = new object();
        object _connectionlistlock = new object();
        /// <summary>
        /// Maps each live client socket to a short state text (pending, dispatching, waiting) for
        /// the debug page; Stop closes every socket listed here.
        /// </summary>
        Dictionary<Socket, string> _conns = new Dictionary<Socket, string>();


        public HttpServer(int port)
        {
            _port = port;
        }


        /// <summary>
        /// Logs a message to the log debug page
        /// </summary>
        /// <param name="s">Message to log</param>
        public void LOG(string s)
        {
            lock (__ridlock)
            {
                // Example: with __logseq at 42 the entry becomes "00000042 text" and the counter
                // moves to 43.
                s = string.Format("{0:00000000} {1}", __logseq++, s);
                _circularlog.AddFirst(s);
                // Adding the 2001st entry drops the oldest one, so the log holds the last 2000
                // messages.
                if (_circularlog.Count > 2000)
                    _circularlog.RemoveLast();
            }
        }

        /// <summary>
        /// Listens on port 80 when no port is given.
        /// </summary>
        public HttpServer()
            : this(80)
        {}
        #region Start/Stop

        public void Dispose()
        {
            Stop();
        }

        public void Stop()
        {
            // Checking and setting _stopped under the same lock as Start means Start either sees
            // the flag and never binds, or has already created the socket that is closed here.
            lock (_acceptsocklock)
            {
                if (_stopped) return;
                _stopped = true;
                if (_acceptsock != null)
                {
                    // Closing the listening socket makes the blocking Accept in Start throw, which
                    // ends the accept loop.
                    _acceptsock.Close();
                    _acceptsock = null;
                }
            }
            lock (_connectionlistlock)
            {
                // Closing each client socket makes its worker's pending read fail; the worker then
                // removes the socket from _conns, but it must wait for this lock, so the set does
                // not change while it is being enumerated.
                foreach (Socket sock in _conns.Keys)
                {
                    try
                    {
                        // Errors are ignored so one socket that fails to close does not stop the
                        // others from being closed.
                        sock.Close();
                    }
                    catch { }
                }
            }
        }

        #endregion

        //
        // Main loop for accepting connections.
        //
        public void Start()
        {
            // Setup happens under the lock so a Stop running at the same time either runs before
            // it (and Start returns) or sees _acceptsock and closes it.
            lock (_acceptsocklock)
            {
                if (_stopped) return;

                _acceptsock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                _acceptsock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, 1);

                _acceptsock.Bind(new IPEndPoint(IPAddress.Any, _port));
                // Up to 100 pending connections can wait in the backlog before Accept picks them
                // up.
                _acceptsock.Listen(100);
            }

            while (true)
            {
                // _stopped is read without the lock; if it is missed here, the Accept below still
                // fails once Stop has closed the socket.
                if (_stopped) return;

                try
                {
                    Socket s;
                    try
                    {
                        s = _acceptsock.Accept();
                    }
                    catch (SocketException)
                    {
                        // the accept socket was closed.
                        break;
                    }
                    catch (ObjectDisposedException)
                    {
                        // the accept socket was closed.
                        break;
                    }

                    _HttpWorkerThread wt = null;
                    lock (_threadpoollock)
                    {
                        // Reuse an idle worker when one exists, taking it from the front; finished
                        // workers rejoin at the back.
                        if (_threadpool.First != null)
                        {
                            wt = _threadpool.First.Value;
                            _threadpool.RemoveFirst();
                        }
                    }

                    if (wt == null)
                        wt = new _HttpWorkerThread(this);

                    // The call returns as soon as the worker has been given the socket; the
                    // request handling itself runs on the worker thread.
                    wt.HandleConnection(s, _connectionid++);

                }
                catch (Exception e)
                {
                    // Any other failure is logged and the loop keeps accepting, so one bad
                    // connection does not stop the server.
                    _LogError("while accepting connection", e);
                }
            }
        }

        /// <summary>
        /// One background thread that serves a single connection at a time and waits on its monitor
        /// between connections.
        /// </summary>
        class _HttpWorkerThread
        {
            HttpServer _server;
            Thread _t;
            Socket _current;
            int _connid;
            object _lock = new object();

            public _HttpWorkerThread(HttpServer server)
            {
                _server = server;
                // Each worker thread gets a 128 KB stack and is a background thread, so it does
                // not keep the process alive at shutdown.
                _t = new Thread(_Go, 128 * 1024);
                _t.IsBackground = true;
                _t.Start();
            }

            // Function that runs continuously in the HTTP transport.
            public void _Go()
            {
                while (true)
                {
                    // Waiting in a loop guards against spurious wakeups; the worker continues only
                    // once HandleConnection has stored a socket.
                    lock (_lock)
                        while (_current == null)
                            Monitor.Wait(_lock);

                    try
                    {
                        // Runs the whole connection, through every request on it, before this
                        // worker becomes available again.
                        _server._HandleClient(_current, _connid);
                    }
                    finally
                    {
                        // Clearing _current before the worker rejoins the pool ensures
                        // HandleConnection will not see a leftover socket and throw when the
                        // worker is handed its next connection.
                        _current = null;
                        lock (_server._threadpoollock)
                            _server._threadpool.AddLast(this);
                    }

                }

            }

            public void HandleConnection(Socket s, int connid)
            {
                lock (_lock)
                {
                    // A worker is handed a socket only after it has been taken from the pool, so a
                    // socket already being served here means it was handed out twice.
                    if (_current != null) throw new InvalidOperationException();
                    _current = s;
                    _connid = connid;
                    // Wakes the worker blocked in _Go; the pulse is sent while holding _lock,
                    // which the waiter gets back before reading _current.
                    Monitor.Pulse(_lock);
                }
            }
        }

        void _HandleClient(Socket sock, int connid)
        {

            Stream ns = null;
            int connections;
            lock (_connectionlistlock)
            {
                // The socket is registered before any reading starts so that Stop can close it and
                // the debug page can list it.
                _conns[sock] = "No Pending Request";
                connections = _conns.Count;
            }

            try
            {
                LOG(string.Format("Connection {0:000000}                ESTABLISHED : ({1} connections total)", connid, connections));
                try
                {
                    // a queue of requests
                    Queue<HttpResponseImp> responses = new Queue<HttpResponseImp>();

                    // network stream
                    SocketPushBackStream stream = new SocketPushBackStream(new NetworkStream(sock, true), sock);
                    // Kept outside the try block so the finally clause can dispose it; the
                    // NetworkStream owns the socket, so disposing the stream also closes the
                    // socket.
                    ns = stream;

                    // process parse requests until the socket dies or is closed...
                    while (_HandleRequest(stream, responses, connid, sock))
                        ;
                    // Reached when _HandleRequest returns false: the client closed the connection,
                    // a request was rejected, or the response asked for the connection to close.
                    return;
                }
                catch (SocketException) { }
                catch (IOException) { }
                catch (Exception e)
                {
                    // Socket and IO errors are the normal ways a connection ends and are not
                    // logged; anything else is reported through the LogError event.
                    _LogError("in client handler", e);
                }
                return;
            }
            finally
            {
                // shutdown socket and clean up
                try
                {
                    // Errors from Dispose are swallowed so the socket is always removed from
                    // _conns below.
                    ns.Dispose();
                }
                catch { }

                lock (_connectionlistlock)
                {
                    _conns.Remove(sock);
                    connections = _conns.Count;
                }

                LOG(string.Format("Connection {0:000000}                SHUTDOWN    : ({1} connections total)", connid, connections));
            }
        }

        //---------------------------------------------------------------------
        //
        // Read and handle one HTTP request.
        //
        //---------------------------------------------------------------------

        bool _HandleRequest(SocketPushBackStream ns,
                            Queue<HttpResponseImp> responses,
                            int connid,
                            Socket sock)
        {
            // default to no persistent connections for HTTP/1.0
            bool ishttp10 = false;

            
            // read in headers
            MemoryStream headers = new MemoryStream();
            // Reads happen in 4096-byte chunks; bytes past the end of the headers are pushed back
            // into the stream afterwards.
            byte[] buffer = new byte[4096];
            // Position in the CR LF CR LF header terminator (0 to 4). It is kept across reads, so
            // a terminator split between two chunks is still found.
            int m = 0;
            int got;
            int used;
            while (true)
            {
                try
                {
                    // Any of these failures means the connection is gone, so the method returns
                    // false and the caller closes the connection.
                    got = ns.Read(buffer, 0, buffer.Length);
                }
                catch (IOException)
                {
                    return false;
                }
                catch (SocketException)
                {
                    return false;
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }


                // Zero bytes means the peer closed the connection before a complete header block
                // arrived.
                if (got <= 0) return false;
                used = 0;
                // 0 waitingfor \r
                // 1 waitingfor \n
                for (; m != 4 && used < got; used++)
                {
                    byte c = buffer[used];
                    switch (m)
                    {
                        case 0: m = c == 13 ? 1 : 0; break;
                        case 1: m = c == 10 ? 2 : 0; break;
                        case 2: m = c == 13 ? 3 : 0; break;
                        case 3: m = c == 10 ? 4 : 0; break;
                    }
                }

                // Only the bytes up to and including the terminator go into the header buffer.
                headers.Write(buffer, 0, used);
                if (m == 4) break;
            }

            // push the unused part back into the stream
            ns.PushBack(buffer, used, got - used);

            // we have headers now.
            HttpRequestImp request = new HttpRequestImp(ns, ishttp10, connid);
            // The response writes to the same stream as the request, so the two share the
            // connection.
            HttpResponseImp response = new HttpResponseImp(request, ns, connid);

            // Responses on one connection take turns through this queue: only the response at its
            // head may write, and a new response may go at once only when nothing is ahead of it.
            lock (responses)
            {
                // signal the response that he can respond only when
                // the response queue is empty.
                if (responses.Count == 0) response.OkToProceed();

                // queue the response
                responses.Enqueue(response);
            }

            // if the proto is http/1.0 then we must close afterwards.
            bool didclose = false;

            // The header bytes are read back as text from the start; the loop ends at the empty
            // line before the body, or at the end of the buffer.
            headers.Position = 0;
            StreamReader sr = new StreamReader(headers);
            bool first = true;

            string s = sr.ReadLine();
            while (s != "" && s != null)
            {
                if (first)
                {
                    first = false;
                    // Example: "GET /a/b HTTP/1.1" splits into "GET", "/a/b" and "HTTP/1.1". Any
                    // other number of parts is refused with 505 and the connection closes.
                    string[] bits = s.Split(new String[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    if (bits.Length != 3)
                    {
                        response.Respond(HttpStatusCode.HttpVersionNotSupported, true);
                        return false;
                    }

                    string ver = bits[2].Trim().ToUpper();
                    if (!ver.StartsWith("HTTP/"))
                    {
                        response.Respond(HttpStatusCode.HttpVersionNotSupported, true);
                        return false;
                    }

                    // A version ending in "1.0" marks the request as HTTP/1.0; the Done handler
                    // below then closes the connection after the response.
                    if (ver.EndsWith("1.0"))
                        ishttp10 = true;

                    HttpRequestMethod verb;
                    switch (bits[0].Trim().ToUpper())
                    {
                        case "HEAD": verb = HttpRequestMethod.Head; break;
                        case "GET": verb = HttpRequestMethod.Get; break;
                        case "PUT": verb = HttpRequestMethod.Put; break;
                        case "DELETE": verb = HttpRequestMethod.Delete; break;
                        case "POST": verb = HttpRequestMethod.Post; break;
                        default:
                            response.Respond(HttpStatusCode.NotImplemented, true);
                            return false;
                    }

                    // The raw path is passed on as it was sent, without decoding it here.
                    request.SetBasics(ishttp10, verb, bits[1]);
                    response.SetBasics();
                }
                else
                {
                    // A header line with no colon is refused with 400 and ends the connection.
                    int p = s.IndexOf(':');
                    if (p < 0)
                    {
                        response.Respond(HttpStatusCode.BadRequest, true);
                        return false;
                    }
                    // Name and value are split at the first colon only, so a value such as
                    // "host:8080" keeps its own colons.
                    string name = s.Substring(0, p).Trim();
                    string val = s.Substring(p + 1).Trim();

                    request.Headers.InternalSet(name, val);

                    // special case for 100-Continue
                    if (name == "Expect" && val.ToLower() == "100-continue")
                    {
                        // The interim 100 Continue is written only once this response has its turn
                        // on the connection, so it cannot land in the middle of an earlier
                        // response.
                        response.WaitToProceed();
                        byte[] resp = Encoding.UTF8.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                        ns.Write(resp, 0, resp.Length);
                    }

                    // Chunked request bodies are not supported, so they are refused with 501 and
                    // the connection closes.
                    if (name == "Transfer-Encoding" && val.ToLower() == "chunked")
                    {
                        response.Respond(HttpStatusCode.NotImplemented, true);
                        return false;
                    }
                }
                s = sr.ReadLine();
            }

            // Runs when the response completes. It closes the connection if the response needs
            // that, then lets the next queued response write.
            response.Done += new HttpResponseDoneDelegate((res) =>
                {
                    // if this is the first thing in the queue, tell it to write to the stream
                    // when it is complete, send a signal to the next thing in line if there is 
                    // anything left
                    if (ishttp10 || res.Headers.IsConnectionClose || request.Headers.IsConnectionClose)
                    {
                        // close connection
                        // this will cause the main loop to terminate
                        didclose = true;
                        try
                        {
                            // Closing the stream sets didclose, so _HandleRequest returns false
                            // and any later read fails, ending the connection loop.
                            ns.Close();
                        }
                        catch { }
                    }

                    lock (responses)
                    {
                        // The finished response is at the head of the queue, since only the head
                        // response may write.
                        responses.Dequeue();
                        if (responses.Count > 0)
                            responses.Peek().OkToProceed();
                    }
                });

            // commit to this response after we are done processing its request.
            request.HeadersDone();

            long rid;
            string sk, sk2;
            lock (__ridlock)
            {
                rid = __rid++;
                // sk is the detailed entry for the debug page's open-request list; sk2 is the
                // shorter state text stored against the socket in _conns.
                sk = System.DateTime.Now.ToString() + " (" + rid.ToString()
                            + ")" + request.Method.ToString().ToUpper()
                            + " " + request.RawPath
                            + " local(" + sock.LocalEndPoint?.ToString() + ")"
                            + " remote(" + sock.RemoteEndPoint?.ToString() + ")";
                sk2 = System.DateTime.Now.ToString() + " " + request.Method.ToString().ToUpper() + " " + request.RawPath;

                __open.Add(sk);
            }
            // The two lists are updated under separate locks, so the debug page may briefly show a
            // request in one list and not yet in the other.
            lock (_connectionlistlock)
            {
                _conns[sock] = "DISPATCH: " + sk2;
            }

            LOG(string.Format("Connection {3:000000} Request {0:000000} DISPATCH    : {1} {2}", rid, request.Method.ToString().ToUpper(), request.RawPath, request.ConnectionId));


            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                // and dispatch it to the handlers.
                _Dispatch(request, response, sock);

                lock (_connectionlistlock)
                {
                    _conns[sock] = "WAITING : " + sk2;
                }

                // The logged elapsed time and status show how long the handler ran before it
                // returned, which may be before the response has finished.
                LOG(string.Format("Connection {3:000000} Request {0:000000} WAITING     : elapsed={1}ms status={2}", rid, sw.ElapsedMilliseconds, response.InternalStatus, response.ConnectionId));

                // wait for the response to finish before doing something else with this stream.
                request.WaitForDone();
            }
            finally
            {
                lock (_connectionlistlock)
                {
                    // Runs even when dispatch throws, so the state text and the open-request list
                    // do not keep entries for failed requests.
                    _conns[sock] = "No Request Active";
                }

                LOG(string.Format("Connection {3:000000} Request {0:000000} DONE        : elapsed={1}ms status={2}", rid, sw.ElapsedMilliseconds, response.InternalStatus, response.ConnectionId));

                lock (__ridlock)
                {
                    __open.Remove(sk);
                }
            }

            // true lets _HandleClient read the next request on the same connection.
            return !didclose;
        }

        public string DebugInfo
        {
            get
            {
                // Builds the page from snapshots taken under the same locks the writers use; every
                // line is HTML-encoded because it holds client-supplied paths.
                StringBuilder html = new StringBuilder("<html><head></head></body><pre><tt>");

                html.AppendLine("-------------------------------------------------------------------------------------------------");
                html.AppendLine("Open Connections");
                html.AppendLine("-------------------------------------------------------------------------------------------------");
                lock (_connectionlistlock)
                {
                    foreach (KeyValuePair<Socket, string> kvp in _conns)
                    {
                        string local = "<unknown>";
                        string remote = "<unknown>";
                        
                        // Reading an endpoint can throw once a socket is closed, so such sockets
                        // are shown as "<unknown>".
                        try { local = kvp.Key.LocalEndPoint.ToString(); } catch { }
                        try { remote = kvp.Key.RemoteEndPoint.ToString(); } catch { }

                        html.AppendLine(WebUtility.HtmlEncode("local(" + local + ") remote(" + remote + "): " + kvp.Value));
                    }
                }

                html.AppendLine();
                html.AppendLine("-------------------------------------------------------------------------------------------------");
                html.AppendLine("Open Requests");
                html.AppendLine("-------------------------------------------------------------------------------------------------");
                lock (__ridlock)
                {
                    // The log section is written under the same lock as the open-request list, so
                    // both match the same moment.
                    foreach (string s in __open)
                        html.AppendLine(WebUtility.HtmlEncode(s));

                    html.AppendLine();
                    html.AppendLine("-------------------------------------------------------------------------------------------------");
                    html.AppendLine("Log (newest first)");
                    html.AppendLine("-------------------------------------------------------------------------------------------------");
                    foreach (string s in _circularlog)
                        html.AppendLine(WebUtility.HtmlEncode(s));
                }
                html.Append("</tt></pre></body></html>");
                return html.ToString();
            }
        }

        //---------------------------------------------------------------------
        //
        // Dispatch HTTP requests.
        //
        //---------------------------------------------------------------------

        void _Dispatch(HttpRequestImp request,
                       HttpResponseImp response,
                       Socket sock)
        {
            // The debug page lists every client and the server log, so only this machine gets it.
            if (request.Path.StartsWith("/debug/http") && IPAddress.IsLoopback(((IPEndPoint)sock.RemoteEndPoint).Address))
            {
                // The debug page is answered directly and never reaches the verb handlers.
                response.Headers.ContentType = "text/html";
                response.Respond(HttpStatusCode.OK, DebugInfo);
                return;
            }

            try
            {
                switch (request.Method)
                {
                    case HttpRequestMethod.Put:
                        if (HandlePut != null) HandlePut(this, request, response);
                        else response.Respond(HttpStatusCode.NotImplemented);
                        break;

                    case HttpRequestMethod.Post:
                        if (HandlePost != null) HandlePost(this, request, response);
                        else response.Respond(HttpStatusCode.NotImplemented);
                        break;

                    case HttpRequestMethod.Head:
                        if (HandleHead != null) HandleHead(this, request, response);
                        else response.Respond(HttpStatusCode.NotImplemented);
                        break;

                    case HttpRequestMethod.Get:
                        if (HandleGet != null) HandleGet(this, request, response);
                        else response.Respond(HttpStatusCode.NotImplemented);
                        break;

                    case HttpRequestMethod.Delete:
                        if (HandleDelete != null) HandleDelete(this, request, response);
                        else response.Respond(HttpStatusCode.NotImplemented);
                        break;

                    default:
                        response.Respond(HttpStatusCode.NotImplemented);
                        break;
                }
            }
            catch (IOException)
            {
                // we must rethrow this because the client disconnected during the response
                // so we need to close the connection.
                throw;
            }
            catch (Exception e)
            {
                try
                {
                    _LogError("Internal Server Error: ", e);
                    // A 500 reply is attempted only in case the handler has not yet begun its
                    // response; failures here are ignored so the original exception is the one
                    // rethrown.
                    response.TryRespond(HttpStatusCode.InternalServerError, e.Message);
                }
                catch
                {
                }

                // again, this also needs to close the connection because we don't know what state
                // the stream is in anymore.
                throw;
            }
        }

        void _LogError(string s, Exception e)
        {
            // With no subscriber the error is dropped without a trace, so callers should subscribe
            // to LogError to see failures.
            if (LogError != null)
                LogError(this, s, e);
        }
    }
}
