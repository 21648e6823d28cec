/*
 * A progress callback carrying a stream and a double, and a factory returning a stream.
 */
using System.IO;

namespace Eldelin
{
    public delegate void StreamProgressDelegate( Stream stream, double d );

    public delegate Stream UpdateStreamDelegate();
}
