/*
 * Signatures for HTTP server logging and request handling, a response-finished callback kept
 * internal to the library, and the request methods the server distinguishes.
 */
using System;

namespace Eldelin {

    public delegate void HttpServerLogMessageCallback( HttpServer t, string s );
    public delegate void HttpServerLogErrorCallback( HttpServer t, string s, Exception e );
    public delegate void HttpHandlerCallback( HttpServer server, HttpRequest request, HttpResponse response );
    internal delegate void HttpResponseDoneDelegate( HttpResponse r );

    public enum HttpRequestMethod
    {
        Get,
        Post,
        Put,
        Head,
        Delete,
    }
}
