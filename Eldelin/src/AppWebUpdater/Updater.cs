using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace Eldelin.AppWebUpdater
{
    /// <summary>
    /// Asks the update server whether a newer build of an application exists, downloads it and
    /// starts its installer. The server address is the property AppWebUpdater/updateserver (or
    /// --updateserver=URL on the command line). It answers GET {server}?serial=&amp;source=&amp;branch=&amp;build=
    /// with the newest build in the VERSION file form (build, then display text) and the download
    /// URL on a third line, or with nothing when there is no build for that source and branch.
    /// Events are raised on the synchronization context of the call that started the work.
    /// </summary>
    public class Updater
    {
        public static readonly Updater Instance = new Updater();

        public event UpdateAvailableDelegate UpdateAvailable;
        public event UpdateNotNeededDelegate UpdateNotNeeded;
        public event ScanFailedDelegate ScanFailed;
        public event DownloadProgressChangedDelegate DownloadProgressChanged;
        public event DownloadCompletedDelegate DownloadCompleted;
        public event DownloadFailedDelegate DownloadFailed;

        private static readonly HttpClient _http = new HttpClient();

        private Updater() {}

        /// <summary>
        /// One question to the server in the background: UpdateAvailable when it offers a build
        /// above current, UpdateNotNeeded otherwise, ScanFailed when it can't be asked.
        /// </summary>
        public void ScanOnce(string serial, string source, string branch, Version current)
        {
            var context = SynchronizationContext.Current;
            new Thread(delegate()
            {
                try
                {
                    string server = new EldelinProperty("AppWebUpdater", "updateserver").String;
                    if (server == "")
                    {
                        throw new InvalidOperationException("no update server set");
                    }
                    var url = new Uri(server + "?serial=" + Uri.EscapeDataString(serial) + "&source=" + Uri.EscapeDataString(source) +
                        "&branch=" + Uri.EscapeDataString(branch) + "&build=" + current.Build);
                    string answer = _http.GetStringAsync(url).GetAwaiter().GetResult();
                    var lines = answer.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    if (answer.Trim() == "" || Version.Deserialize(answer).Build <= current.Build)
                    {
                        Raise(context, delegate { if (UpdateNotNeeded != null) UpdateNotNeeded(); });
                        return;
                    }
                    Update update = new WebUpdate(Version.Deserialize(answer), new Uri(url, lines[2].Trim()).ToString());
                    Raise(context, delegate { if (UpdateAvailable != null) UpdateAvailable(update); });
                }
                catch (Exception e)
                {
                    Raise(context, delegate { if (ScanFailed != null) ScanFailed(e); });
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Downloads the update into the temp folder under its file name in the background,
        /// reporting percentages, then DownloadCompleted or DownloadFailed.
        /// </summary>
        public void DownloadUpdate(Update update)
        {
            var context = SynchronizationContext.Current;
            var u = (WebUpdate)update;
            new Thread(delegate()
            {
                try
                {
                    string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(u.DownloadUrl).AbsolutePath));
                    using (var response = _http.GetAsync(u.DownloadUrl, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                    {
                        response.EnsureSuccessStatusCode();
                        long? total = response.Content.Headers.ContentLength;
                        using (var src = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                        using (var dst = File.Create(path))
                        {
                            var buf = new byte[65536];
                            long done = 0;
                            int n, last = -1;
                            while ((n = src.Read(buf, 0, buf.Length)) > 0)
                            {
                                dst.Write(buf, 0, n);
                                done += n;
                                int percent = total > 0 ? (int)(done * 100 / total.Value) : 0;
                                if (percent != last)
                                {
                                    last = percent;
                                    Raise(context, delegate { if (DownloadProgressChanged != null) DownloadProgressChanged(percent); });
                                }
                            }
                        }
                    }
                    u.PathOnDisk = path;
                    u.IsDownloaded = true;
                    Raise(context, delegate { if (DownloadCompleted != null) DownloadCompleted(u); });
                }
                catch (Exception e)
                {
                    Raise(context, delegate { if (DownloadFailed != null) DownloadFailed(e); });
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Starts the downloaded installer and ends this application so that it can be replaced.
        /// </summary>
        public void InstallUpdate(Update update)
        {
            Process.Start(new ProcessStartInfo(update.PathOnDisk) { UseShellExecute = true });
            Environment.Exit(0);
        }

        private static void Raise(SynchronizationContext context, SendOrPostCallback raise)
        {
            if (context != null)
            {
                context.Post(raise, null);
            }
            else
            {
                raise(null);
            }
        }

        private class WebUpdate : Update
        {
            public Version Version { get; private set; }
            public string DownloadUrl { get; private set; }
            public bool IsDownloaded { get; set; }
            public string PathOnDisk { get; set; }

            public WebUpdate(Version version, string downloadUrl)
            {
                Version = version;
                DownloadUrl = downloadUrl;
            }
        }
    }
}
