/*
 * Sink for diagnostic text, with one method per severity from debug through critical.
 */
namespace Eldelin
{
    public interface DebugWriter
    {
        void WriteDebug( string s );
        void WriteTrace( string s );
        void WriteInfo( string s );
        void WriteWarning( string s );
        void WriteError( string s );
        void WriteCritical( string s );
    }
}
