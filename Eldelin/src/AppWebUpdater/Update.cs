using System;

namespace Eldelin.AppWebUpdater
{
    /// <summary>
    /// This interface represents an update that has been described, but
    /// which may not have been completely  downloaded.
    /// </summary>
    public interface Update
    {
        /// <summary>
        /// System.Version here, so versions compare by number, unlike the string Version in
        /// AppUpdater.
        /// </summary>
        Version Version { get; }

        string DownloadUrl { get; }

        bool IsDownloaded { get; }

        string PathOnDisk { get; }
    }
}
