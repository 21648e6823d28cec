using System.Diagnostics;

namespace Eldelin
{
    /// <summary>
    /// Process execution state.
    /// </summary>
    internal enum ChildProcessState {
        /// <summary>
        /// The process is still initializing.
        /// </summary>
        Init,
        /// <summary>
        /// The process is running.
        /// </summary>
        Running,
        /// <summary>
        /// The process was stopped and its owner needs to clean up.
        /// </summary>
        Done,
        /// <summary>
        /// The process has been cleaned up by its owner.
        /// </summary>
        Disposed,
    }
}
