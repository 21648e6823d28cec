using System;

namespace Eldelin.AppUpdater
{
    /// <summary>
    /// This interface represents an update that has been described, but
    /// which may not have been completely  downloaded.
    /// </summary>
    public interface Update
    {
        string Version { get; }

        string DownloadUrl { get; }

        /// <summary>
        /// The file named here may still be incomplete, as the summary above says.
        /// </summary>
        string PathOnDisk { get; }
    }
}
