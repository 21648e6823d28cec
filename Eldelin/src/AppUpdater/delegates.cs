/*
 * Callback signatures for an updater's events: an update found, none needed, needed but not
 * available, download progress as a percentage, completion, and download or scan failure.
 */
using System;

namespace Eldelin.AppUpdater
{
    public delegate void UpdateAvailableDelegate(Update update);

    public delegate void UpdateNotNeededDelegate();

    public delegate void UpdateNeededButNotAvailableDelegate();

    public delegate void DownloadCompletedDelegate(Update update);

    public delegate void DownloadProgressChangedDelegate(int progressPercentage);

    public delegate void DownloadFailedDelegate(Exception error);

    public delegate void ScanFailedDelegate(Exception error);
}
