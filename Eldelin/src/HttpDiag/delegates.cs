/*
 * Data sources for a diagnostic node: one writes to a TextWriter, one returns a string.
 */
using System.IO;

namespace Eldelin.HttpDiag {
    public delegate void GetStreamingDataDelegate( TextWriter tw );
    public delegate string GetDataDelegate();
}
