/*
 * Keeps a tree of named diagnostic nodes and turns a GET path into a reply. Each Node guards its
 * child map and its two data delegates with its own lock, and a path is resolved by matching one
 * component per level from the root. RequestHandler then serves the resolved node: streamed data
 * if that delegate is set, else GetData's string, else a listing of its children, and 404 when any
 * component is missing.
 */
using System.Collections.Generic;
using System;
using System.IO;

namespace Eldelin.HttpDiag
{
public class Node : IComparable<Node>
{
    private Object _lock = new Object();
    private Dictionary<string,Node> _children = new Dictionary<string, Node>();
    private GetDataDelegate _getdata;
    private GetStreamingDataDelegate _getstreamingdata;

    public Node( string name )
    {
        if( name == null )
            throw new ArgumentNullException();
        Name = name;
    }

    public string Name{get;private set;}

    /// <summary>
    /// Removes whatever is stored under this child's name, which may be a different Node that has
    /// the same name.
    /// </summary>
    public void RemoveChild( Node child )
    {
        lock( _lock ) {
            _children.Remove( child.Name );
        }
    }

    /// <summary>
    /// A child whose name is already present replaces the earlier entry.
    /// </summary>
    public void AddChild( Node child )
    {
        lock( _lock ) {
            _children[ child.Name ] = child;
        }
    }

    public bool TryGetChild( string name, out Node child )
    {
        lock( _lock ) {
            return _children.TryGetValue( name, out child );
        }
    }

    public bool TryGetChild( string[] pathcomps, out Node n )
    {
        return _TryGetChild( pathcomps, out n, 0 );
    }

    /// <summary>
    /// n is the index of the next component to match; when it equals the array length every
    /// component has matched, so an empty path resolves to this node. This node's lock stays held
    /// while the child resolves the rest, and the nested lock taken by TryGetChild is reentrant on
    /// the same thread.
    /// </summary>
    private bool _TryGetChild( string[] pathcomps, out Node c, int n )
    {
        if( pathcomps.Length == n ) {
            c = this;
            return true;
        }
        lock( _lock ) {
            Node child;
            if( TryGetChild( pathcomps[ n ], out child ) ) {
                return child._TryGetChild( pathcomps, out c, n + 1 );
            }else{
                c = null; return false;
            }
        }
    }

    /// <summary>
    /// Returns a sorted copy made under the lock, so callers can enumerate it while children
    /// change.
    /// </summary>
    public IEnumerable<Node> Children { get { 
        lock( _lock ) { 
            List<Node> l = new List<Node>( _children.Values ); 
            l.Sort();
            return l;
        }
    } }
    public GetStreamingDataDelegate GetStreamingData
    {
        get{
            lock( _lock ) return _getstreamingdata;
        }
        set{
            lock( _lock ) _getstreamingdata = value;
        }
    }
    public GetDataDelegate GetData
    {
        get{
            lock( _lock ) return _getdata;
        }
        set{
            lock( _lock ) _getdata = value;
        }
    }

    /// <summary>
    /// Compares the other name against this one, so List.Sort orders names descending: "a" and "b"
    /// come out as "b", "a". A null other sorts before any node.
    /// </summary>
    public int CompareTo( Node other )
    {
        if( other == null ) return 1;
        return other.Name.CompareTo( this.Name );
    }
}


static public class RequestHandler
{
    static public void HandleGet( string[] pathcomponents, HttpResponse response, Node rootnode )
    {
        Node n;
        if( rootnode.TryGetChild( pathcomponents, out n ) ) {
            // Streaming wins over GetData. Headers are forced out before the delegate writes, and
            // disposing the StreamWriter also closes the response stream.
            if( n.GetStreamingData != null ) {
                response.Headers.ContentType = "text/plain";
                response.StatusCode = System.Net.HttpStatusCode.OK;
                response.ForceSendHeaders();
                try{
                    using( TextWriter tw = new StreamWriter( response.Stream ) ) {
                        n.GetStreamingData( tw );
                    }
                }catch(Exception e){
                    try{
                        response.TryRespond( System.Net.HttpStatusCode.OK, "Error Getting Data: \n\n" + e );
                    }catch{
                    }
                }
            } else if( n.GetData != null ) {
                response.Headers.ContentType = "text/plain";
                try{
                    response.Respond( System.Net.HttpStatusCode.OK, n.GetData() );
                }catch(Exception e){
                    try{
                        response.TryRespond( System.Net.HttpStatusCode.OK, "Error Getting Data: \n\n" + e );
                    }catch{
                    }
                }
            } else {
                response.Headers.ContentType = "text/directory";
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach( Node nn in n.Children ) {
                    // Nodes with either data delegate are listed by bare name; the rest get a
                    // trailing slash to mark them as directories.
                    sb.AppendLine( nn.Name + ( ( nn.GetData != null || nn.GetStreamingData != null ) ? ( "" ) : ( "/" ) ) );
                }
                response.Respond( System.Net.HttpStatusCode.OK, sb.ToString() );
            }
        } else {
            response.Respond( System.Net.HttpStatusCode.NotFound );
        }
    }
}
}
