/*
 * Runs the diagnostic HTTP server for one Node tree on a background thread. The constructor only
 * records port and root; Start launches a thread that builds an HttpServer, routes its log events
 * to Debug and sends every GET to RequestHandler with the path split into components. Dispose
 * disposes that server and joins the thread.
 */
using Eldelin;
using System;
using System.IO;
using System.Threading;

namespace Eldelin.HttpDiag
{
    public class Server: IDisposable
    {
        private bool _isdisposed;
        private HttpServer _server;
        private Thread _thread;
        private Node _root;
        private int _port;

        private Object _lock = new Object();

        public Server(int port, Node rootnode)
        {
            if( rootnode == null )
                throw new ArgumentNullException();
            this._root = rootnode;
            this._port = port;
        }
        public Server( Node rootnode ): this( EldelinPorts.HttpDiag, rootnode )
        {
        }

        public void Start()
        {
            lock( _lock ) {
                if( _thread != null )
                    throw new InvalidOperationException();

                
                // Start may be called once; a second call throws. The 131072-byte stack is 128 KB,
                // and as a background thread it does not keep the process alive.
                _thread = new Thread( _Go, 131072 );
                _thread.IsBackground = true;
                _thread.Start();
            }
        }


        

        /// <summary>
        /// Leading slashes are stripped and empty components dropped, so "/net//eth0/" becomes
        /// ["net", "eth0"] and "/" becomes an empty array, which lists the root.
        /// </summary>
        private void _server_HandleGet( HttpServer server, HttpRequest request, HttpResponse response )
        {
            string path = request.Path;

            
            while( path.StartsWith( "/" ) ) path = path.Substring( 1 );
            

            RequestHandler.HandleGet( path.Split( new char[]{ '/' }, StringSplitOptions.RemoveEmptyEntries ),
                response, _root );

            
        }


        private void _Go()
        {
            try {
                _server = new HttpServer( this._port );

                _server.LogMessage += delegate( HttpServer t, string s ) {
                    Debug.WriteTrace( "HttpDiag: " + s );
                };
                _server.LogError += delegate( HttpServer t, string s, Exception e ) {
                    Debug.WriteWarning( "HttpDiag: " + s + ": " + e );
                };

                _server.HandleGet += _server_HandleGet;

                _server.Start();
            } catch( Exception e ) {
                Debug.WriteError( "Failed to start HttpDiag server: " + e );
            }
        }

        /// <summary>
        /// A second call returns at once; if no HttpServer exists yet, nothing is disposed or
        /// joined.
        /// </summary>
        public void Dispose()
        {
            lock( _lock ) {
                if( _isdisposed )
                    return;
                _isdisposed = true;
                if( _server != null ) {
                    _server.Dispose();
                    _thread.Join();
                    _server = null;
                }
            }
        }
    }
}
