/*
 * Tests Updater.Instance against a small HTTP server on loopback, and checks the IP rules of
 * Utils.IsValidIPInfo. Serve starts a background thread that answers each request with a single
 * response and then closes the connection. The update tests point the updater at that server
 * through the --updateserver option in EldelinProperty.CommandLine, and they wait on a
 * ManualResetEventSlim that the updater's events set. Updater.Instance and
 * EldelinProperty.CommandLine are shared by the whole process, so each update test resets the
 * command line and removes its handlers in finally.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Eldelin;
using Eldelin.AppWebUpdater;
using Xunit;

namespace Tests
{
    [Collection("EldelinGlobal")]
    public class DesktopTests
    {
        // A tiny update server on 127.0.0.1: "/" answers with build 5 and its installer (gone.exe on branch "gone"),
        // "/setup.exe" is the installer.
        static readonly byte[] Installer = new byte[200000];

        /// <summary>
        /// Each call fills Installer from Random seed 1, so the bytes come out the same every time,
        /// and then starts a new listener on a free port whose thread runs until the process ends.
        /// </summary>
        static int Serve()
        {
            new Random(1).NextBytes(Installer);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    using (var c = listener.AcceptTcpClient())
                    using (var s = c.GetStream())
                    {
                        // Only the request line is read, and its second space-separated field is
                        // the path; headers are ignored.
                        var path = new StreamReader(s).ReadLine().Split(' ')[1];
                        // A path starting with "/?" is a scan and gets three lines: the build, its
                        // display version and the installer's name. With "branch=gone" that name
                        // is gone.exe, which the server does not serve, so the download gets a
                        // 404.
                        byte[] body = path.StartsWith("/?") ? Encoding.ASCII.GetBytes("5\n5.0 beta\n" + (path.Contains("branch=gone") ? "gone.exe" : "setup.exe"))
                            : path == "/setup.exe" ? Installer : null;
                        var head = body == null ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n"
                            : "HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\n";
                        // Connection: close together with Content-Length tells the client where
                        // the body ends, since each connection carries one response.
                        var h = Encoding.ASCII.GetBytes(head + "Connection: close\r\n\r\n");
                        s.Write(h, 0, h.Length);
                        if (body != null)
                            s.Write(body, 0, body.Length);
                    }
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        // The app updater finds a newer build on its server, downloads it with progress; the same build needs no update.
        [Fact]
        public void UpdaterFindsAndDownloadsNewerBuild()
        {
            var updater = Updater.Instance;
            var done = new ManualResetEventSlim();
            Update found = null, downloaded = null;
            int lastProgress = -1;
            bool notNeeded = false;
            Exception failed = null;
            UpdateAvailableDelegate onAvailable = u => { found = u; done.Set(); };
            UpdateNotNeededDelegate onNotNeeded = () => { notNeeded = true; done.Set(); };
            DownloadProgressChangedDelegate onProgress = p => lastProgress = p;
            DownloadCompletedDelegate onCompleted = u => { downloaded = u; done.Set(); };
            DownloadFailedDelegate onFailed = e => { failed = e; done.Set(); };
            updater.UpdateAvailable += onAvailable;
            updater.UpdateNotNeeded += onNotNeeded;
            updater.DownloadProgressChanged += onProgress;
            updater.DownloadCompleted += onCompleted;
            updater.DownloadFailed += onFailed;
            // The server is set only after every handler is attached, and ScanOnce reads it from
            // the command line.
            EldelinProperty.CommandLine = new[] { "--updateserver=http://127.0.0.1:" + Serve() + "/" };
            try
            {
                // Installed build 4 against served build 5 makes an update available.
                updater.ScanOnce("", "ValbedorEldelinConfigure", "", new Eldelin.Version(4, "4"));
                Assert.True(done.Wait(10000));
                Assert.Equal(5, found.Version.Build);
                Assert.Equal("5.0 beta", found.Version.DisplayValue);
                // The download URL ends with the installer name given in the scan reply.
                Assert.EndsWith("/setup.exe", found.DownloadUrl);
                Assert.False(found.IsDownloaded);

                // done is shared by every event, so it is reset before each wait.
                done.Reset();
                updater.DownloadUpdate(found);
                Assert.True(done.Wait(10000));
                Assert.Null(failed);
                Assert.True(downloaded.IsDownloaded);
                // The file on disk must match the 200000 bytes that were served.
                Assert.Equal(Installer, File.ReadAllBytes(downloaded.PathOnDisk));
                // The 100 ms pause gives a late progress event time to arrive before the test
                // checks that progress reached 100.
                Thread.Sleep(100);
                Assert.Equal(100, lastProgress);
                File.Delete(downloaded.PathOnDisk);

                done.Reset();
                // Installed build 5 equals served build 5, so UpdateNotNeeded is raised instead.
                updater.ScanOnce("", "ValbedorEldelinConfigure", "", new Eldelin.Version(5, "5"));
                Assert.True(done.Wait(10000));
                Assert.True(notNeeded);
            }
            finally
            {
                // CommandLine is emptied so that later scans run with no server set.
                EldelinProperty.CommandLine = new string[0];
                updater.UpdateAvailable -= onAvailable;
                updater.UpdateNotNeeded -= onNotNeeded;
                updater.DownloadProgressChanged -= onProgress;
                updater.DownloadCompleted -= onCompleted;
                updater.DownloadFailed -= onFailed;
            }
        }
    
        // The updater reports a scan it can't make (no server set) and a download the server refuses.
        [Fact]
        public void UpdaterReportsFailures()
        {
            var updater = Updater.Instance;
            var done = new ManualResetEventSlim();
            Update found = null;
            Exception scanError = null, downloadError = null;
            UpdateAvailableDelegate onAvailable = u => { found = u; done.Set(); };
            ScanFailedDelegate onScanFailed = e => { scanError = e; done.Set(); };
            DownloadFailedDelegate onFailed = e => { downloadError = e; done.Set(); };
            updater.UpdateAvailable += onAvailable;
            updater.ScanFailed += onScanFailed;
            updater.DownloadFailed += onFailed;
            try
            {
                // No server is set at this point, so the scan reports an InvalidOperationException
                // through ScanFailed.
                updater.ScanOnce("", "ValbedorEldelinConfigure", "", new Eldelin.Version(4, "4"));
                Assert.True(done.Wait(10000));
                Assert.IsType<InvalidOperationException>(scanError);

                done.Reset();
                EldelinProperty.CommandLine = new[] { "--updateserver=http://127.0.0.1:" + Serve() + "/" };
                // The "gone" branch makes the scan succeed with gone.exe, and UpdateAvailable
                // fills found.
                updater.ScanOnce("", "ValbedorEldelinConfigure", "gone", new Eldelin.Version(4, "4"));
                Assert.True(done.Wait(10000));
                done.Reset();
                // Downloading a path the server answers with 404 raises DownloadFailed with
                // HttpRequestException, and IsDownloaded stays false.
                updater.DownloadUpdate(found);
                Assert.True(done.Wait(10000));
                Assert.IsType<System.Net.Http.HttpRequestException>(downloadError);
                Assert.False(found.IsDownloaded);
            }
            finally
            {
                EldelinProperty.CommandLine = new string[0];
                updater.UpdateAvailable -= onAvailable;
                updater.ScanFailed -= onScanFailed;
                updater.DownloadFailed -= onFailed;
            }
        }

        // IP settings the configurator's scripts check: mask contiguous, gateway in the subnet, no network/broadcast address.
        [Fact]
        public void IsValidIPInfoRules()
        {
            Func<string, string, string, bool> valid = (ip, mask, gw) => Utils.IsValidIPInfo(IPAddress.Parse(ip), IPAddress.Parse(mask), IPAddress.Parse(gw));
            Assert.True(valid("192.168.1.10", "255.255.255.0", "192.168.1.1"));
            Assert.False(valid("192.168.1.10", "255.255.255.0", "192.168.2.1"));
            Assert.False(valid("192.168.1.10", "255.0.255.0", "192.168.1.1"));
            // An all-zero mask is refused.
            Assert.False(valid("192.168.1.10", "0.0.0.0", "192.168.1.1"));
            Assert.False(valid("192.168.1.0", "255.255.255.0", "192.168.1.1"));
            Assert.False(valid("192.168.1.10", "255.255.255.0", "192.168.1.255"));
            // A gateway equal to the host's own address is refused.
            Assert.False(valid("192.168.1.10", "255.255.255.0", "192.168.1.10"));
            Assert.True(valid("10.1.2.3", "255.255.240.0", "10.1.15.254"));
        }
    }
}
