/*
 * Exposes a file name and a Close method.
 */
namespace Eldelin
{
    public interface IFileDebugWriter
    {
        string FileName { get; }
        void Close();
    }
}
