/*
 * Severity levels, each a distinct power of two from Error = 1 to Critical = 32; IshiLogLevel
 * repeats them, and the delegate gets a message with its source address.
 */
using System.Net;

namespace Eldelin
{
    public enum LogLevel
    {
        Critical = 32,
        Debug = 16,
        Trace = 8,
        Info = 4,
        Warning = 2,
        Error = 1,
    }

    public enum IshiLogLevel
    {
        Critical = 32,
        Debug = 16,
        Trace = 8,
        Info = 4,
        Warning = 2,
        Error = 1,
    }

    public delegate void LogMessageReceivedDelegate( LogMessage msg, IPAddress sourceip );
}
