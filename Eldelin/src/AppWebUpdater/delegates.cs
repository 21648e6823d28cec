/*
 * Callback signatures for the web updater's scan and download events; GetApplicationInfoDelegate
 * hands back serial, source, branch and current version through out parameters instead of a return
 * value.
 */
using System;

namespace Eldelin.AppWebUpdater
{
    public delegate void UpdateAvailableDelegate(Update update);

    public delegate void UpdateNotNeededDelegate();

    public delegate void DownloadCompletedDelegate(Update update);

    public delegate void DownloadProgressChangedDelegate(int progressPercentage);

    public delegate void DownloadFailedDelegate(Exception error);

    public delegate void ScanFailedDelegate(Exception error);

    public delegate void GetApplicationInfoDelegate(out string serial, out string source, out string branch, out Version version);
}
