/*
 * Tests the Eldelin library directly, with no UI: logging and its writers, the property store,
 * exception reports, log events in XML, child processes and argument splitting, and the MediaTool
 * wrapper run against scripts under stubs/MediaTool. It also covers the threading helpers, an HTTP
 * range stream, and the collection and text helpers. The EldelinGlobal collection makes these
 * tests run one at a time, because some replace Debug's writer or the process PATH, which the
 * whole process shares. The test that changes PATH puts it back in a finally block. Polling goes
 * through WaitFor, which allows about five seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Eldelin;
using Eldelin.UnhandledExceptions;
using Xunit;

namespace Tests
{
    // Tests that swap Debug's writer or the process PATH run one at a time.
    [CollectionDefinition("EldelinGlobal", DisableParallelization = true)]
    public class EldelinGlobal { }

    /// <summary>
    /// Records each message with a one-letter level prefix, for example "E bad", so a test can
    /// compare level and text in one string. Lines is locked on every add and by the tests that
    /// poll it, so adding and reading never overlap.
    /// </summary>
    class RecordingWriter : DebugWriter
    {
        public readonly List<string> Lines = new List<string>();
        void Add(string s) { lock (Lines) Lines.Add(s); }
        public void WriteDebug(string s) { Add("D " + s); }
        public void WriteTrace(string s) { Add("T " + s); }
        public void WriteInfo(string s) { Add("I " + s); }
        public void WriteWarning(string s) { Add("W " + s); }
        public void WriteError(string s) { Add("E " + s); }
        public void WriteCritical(string s) { Add("C " + s); }
    }

    [Collection("EldelinGlobal")]
    public class EldelinTests
    {
        /// <summary>
        /// A fresh GUID per call gives each test its own directory, so repeated or overlapping runs
        /// never share log files.
        /// </summary>
        static string TempDir()
        {
            var d = Path.Combine(Path.GetTempPath(), "eldelin-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Up to 200 checks 25 ms apart, about five seconds, then one final assertion.
        /// </summary>
        static void WaitFor(Func<bool> cond)
        {
            for (int i = 0; i < 200 && !cond(); i++)
                Thread.Sleep(25);
            Assert.True(cond());
        }

        // Logging through a stream writer, formatting only with arguments.
        [Fact]
        public void DebugWritesToStream()
        {
            Debug.DoesntNeedSerialNumber = true;
            var ms = new MemoryStream();
            Debug.Init(new StreamDebugWriter(ms), true);
            // With arguments the text is formatted, so "hello {0}" with 42 becomes "hello 42".
            // Without arguments "{literal}" is written unchanged.
            Debug.WriteInfo("hello {0}", 42);
            Debug.WriteError("{literal}");
            var text = Encoding.UTF8.GetString(ms.ToArray());
            Assert.Contains("Info: hello 42", text);
            Assert.Contains("Error: {literal}", text);
        }

        // Child-process lines keep the level of the last prefixed line.
        [Fact]
        public void PassThroughRoutesChildLinesByLevel()
        {
            var rw = new RecordingWriter();
            Debug.Init(rw, true);
            // Traced through: "plain" has no prefix and is logged at trace level. "Error: bad"
            // sets the error level, and "  more" keeps it. The empty line produces no entry.
            // "Info: ok" is logged at info level. That gives the four expected lines.
            var input = new MemoryStream(Encoding.UTF8.GetBytes("plain\nError: bad\n  more\n\nInfo: ok\n"));
            PassThroughDebugWriter.PassThroughToDebugLog("[c]", input);
            WaitFor(() => { lock (rw.Lines) return rw.Lines.Count == 4; });
            Assert.Equal(new[] { "T [c] plain", "E [c] bad", "E [c] more", "I [c] ok" }, rw.Lines);
        }

        // The file writer rotates a non-empty log to .01 and starts afresh.
        [Fact]
        public void FileDebugWriterRotates()
        {
            var dir = TempDir();
            var log = Path.Combine(dir, "app_log.txt");
            // A log and an existing .01 are both present, so rotating must shift .01 to .02 before
            // the log becomes .01.
            File.WriteAllText(log, "old\n");
            File.WriteAllText(log + ".01", "older\n");
            var w = new FileDebugWriter("app", dir);
            w.WriteWarning("new");
            w.Close();
            Assert.Equal("older\n", File.ReadAllText(log + ".02"));
            Assert.Equal("old\n", File.ReadAllText(log + ".01"));
            Assert.EndsWith("Warn: new\n", File.ReadAllText(log));
            Directory.Delete(dir, true);
        }

        // The property store reads back what it wrote, lists and deletes it; the command line
        // overrides a stored value.
        [Fact]
        public void PropertyStoreRoundTrip()
        {
            // A unique product name keeps values stored by other runs from mixing with this
            // test's.
            var product = "EldelinTests" + Guid.NewGuid().ToString("N");
            var p = new EldelinProperty(product, "volume");
            Assert.False(p.Exists);
            // A property never set does not exist and reads as an empty string.
            Assert.Equal("", p.String);
            p.Int = 42;
            new EldelinProperty(product, "on").Bool = true;

            // A new instance reads back what the earlier one stored, so the value persists beyond
            // the object that set it.
            var q = new EldelinProperty(product, "volume");
            Assert.True(q.Exists);
            Assert.Equal(42, q.Int);
            Assert.True(new EldelinProperty(product, "on").Bool);
            Assert.Contains(product, EldelinProperty.GetProducts());
            Assert.Equal(new[] { "on", "volume" }, EldelinProperty.GetProperties(product).OrderBy(x => x));
            Assert.Contains("volume :: 42", EldelinProperty.ListProduct(product));

            // "--volume=7" overrides the stored 42 for this property; "other" does not have that
            // form and changes nothing.
            EldelinProperty.CommandLine = new[] { "--volume=7", "other" };
            try
            {
                Assert.Equal(7, new EldelinProperty(product, "volume").Int);
            }
            finally
            {
                // Cleared again so later property reads are not overridden.
                EldelinProperty.CommandLine = new string[0];
            }

            q.Delete();
            Assert.False(new EldelinProperty(product, "volume").Exists);
            EldelinProperty.DeleteProduct(product);
            Assert.DoesNotContain(product, EldelinProperty.GetProducts());
            // An empty property name is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => new EldelinProperty(product, ""));
        }

        // The report text of an exception with an inner one; the manager runs without the
        // WinForms hooks.
        [Fact]
        public void UnhandledExceptionReportText()
        {
            Exception ex;
            try
            {
                // Throwing and catching gives both exceptions real stack traces for the report.
                try { throw new InvalidOperationException("inner one"); }
                catch (Exception i) { throw new ApplicationException("outer one", i); }
            }
            catch (Exception e) { ex = e; }
            ex.Data["zone"] = "kitchen";

            var text = UnhandledExceptionManager.ExceptionToString("", ex);
            // The report lists the inner exception before the outer one.
            Assert.True(text.IndexOf("inner one") < text.IndexOf("outer one"));
            Assert.Contains("--[ INNER EXCEPTION ]", text);
            Assert.Contains("Outer Exception Type:        System.ApplicationException", text);
            Assert.Contains("data[zone] = 'kitchen'", text);
            Assert.Contains("Inner Exception Data:        none", text);
            Assert.Contains("Outer Stack Trace", text);
            // The stack trace in the report names this test method.
            Assert.Contains(nameof(UnhandledExceptionReportText), text);

            // With a serial number set, the system info names the serial and the library version.
            UnhandledExceptionManager.SerialNumber = "ab12";
            Assert.Contains("Real Device Serial #:", UnhandledExceptionManager.SysInfoToString());
            Assert.Contains("Eldelin Version:", UnhandledExceptionManager.SysInfoToString());
        }

        // A report survives an XML round trip, attachments and times included.
        [Fact]
        public void LogEventXmlRoundTrip()
        {
            // The description holds markup, to check that it survives writing to XML and reading
            // back unchanged.
            var e = new MyLogEvent() { Type = LogEvent.EventType.ErrorMessage, Serial = "SER1", Title = "t", Description = "<b>x</b>", ReporterTime = new DateTime(2024, 5, 6, 7, 8, 9), ReporterIP = "127.0.0.1" };
            e.Attachments.Add("a.png");
            e.Attachments.Add("b.txt");
            var sw = new StringWriter();
            using (var w = XmlWriter.Create(sw))
            {
                // Serialize writes the event's parts inside an element the caller opens and
                // closes.
                w.WriteStartElement("event");
                e.Serialize(w);
                w.WriteEndElement();
            }
            var r2 = new MyLogEvent();
            using (var r = XmlReader.Create(new StringReader(sw.ToString())))
            {
                // Moves the reader onto the <event> element before Deserialize1 reads its
                // children.
                r.MoveToContent();
                r2.Deserialize1(r);
            }
            Assert.Equal(e.Id, r2.Id);
            Assert.Equal(LogEvent.EventType.ErrorMessage, r2.Type);
            Assert.Equal("<b>x</b>", r2.Description);
            Assert.Equal(e.ReporterTime, r2.ReporterTime);
            Assert.Equal(new[] { "a.png", "b.txt" }, r2.Attachments);
            // ToString prints the serial on a labelled, aligned line.
            Assert.Contains("Serial:         SER1", r2.ToString());
        }

        // An empty <attachments /> leaves the element after it to be read.
        [Fact]
        public void LogEventXmlEmptyAttachments()
        {
            var e = new MyLogEvent();
            // The self-closing <attachments /> must not consume the <id> that follows it.
            using (var r = XmlReader.Create(new StringReader("<event><attachments /><id>x</id></event>")))
            {
                r.MoveToContent();
                e.Deserialize1(r);
            }
            Assert.Equal("x", e.Id);
        }

        // A real program found along PATH, its output read; a missing one refused.
        [Fact]
        public void ChildProcessRunsProgramFromPath()
        {
            var p = new ChildProcess();
            // "echo" is looked up along PATH; its output ends in a single "\n".
            p.StartInfo.FileName = "echo";
            p.StartInfo.Arguments = "hello child";
            p.StartInfo.RedirectStandardOutput = true;
            p.Start();
            var output = new StreamReader(p.StandardOutput).ReadToEnd();
            p.WaitForExit();
            Assert.Equal("hello child\n", output);
            Assert.Equal(0, p.ExitCode);

            var bad = new ChildProcess();
            bad.StartInfo.FileName = "no-such-program-" + Guid.NewGuid().ToString("N");
            // Starting a program that PATH does not contain throws ArgumentException.
            Assert.Throws<ArgumentException>(() => bad.Start());
        }

        // An unquoted argument keeps its first character; a doubled backslash gives one.
        [Fact]
        public void CommandLineSplitUnquoted()
        {
            // Single quotes group "b c" into one argument.
            Assert.Equal(new[] { "play", "track7", "b c" }, CommandLineParser.Split("play track7 'b c'"));
            // A doubled backslash yields one, both in an unquoted argument and inside double
            // quotes.
            Assert.Equal(new[] { @"C:\tmp", @"a\b" }, CommandLineParser.Split(@"C:\\tmp ""a\\b"""));
        }

        // MediaTool runs the stand-ins of stubs/MediaTool found along PATH (mediatool
        // with the reaper), streams data and reads its tokens; corrupt media becomes its exception;
        // a missing tool throws.
        [Fact]
        public void MediaToolAgainstStandIns()
        {
            var dir = AppContext.BaseDirectory;
            // Walks up from the build output to the directory holding Valbedor.sln, the repository
            // root.
            while (!File.Exists(Path.Combine(dir, "Valbedor.sln")))
                dir = Path.GetDirectoryName(dir);
            dir = Path.Combine(dir, "stubs", "MediaTool");
            var path = Environment.GetEnvironmentVariable("PATH");
            // The stub directory goes first in PATH, so its scripts are found before any installed
            // tools.
            Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
            try
            {
                Assert.Equal(dir, MediaToolInfo.Dir);
                Assert.True(ProcessReaperInfo.Found);
                Assert.False(CdRipperFlacInfo.Found);
                // No CD ripper script is in the stubs, so asking for its program throws.
                Assert.Throws<Exception>(() => CdRipperFlacInfo.Exe);

                // One MPEG-1 layer III frame (128 kbit/s, 44100 Hz, stereo): 417 bytes, 1152 samples.
                var mp3 = new byte[417];
                mp3[0] = 0xFF; mp3[1] = 0xFB; mp3[2] = 0x90;
                var mt = new MediaTool() { StreamingMedia = true, DetectMediaFormat = true, OutputFormat = MediaToolOutputFormat.Wav };
                mt.Start();
                // Writing on its own thread lets the test read the output at the same time, so
                // neither side waits on the other. Closing the input ends the stream.
                var t = new Thread(() => { mt.DataInputStream.Write(mp3, 0, mp3.Length); mt.DataInputStream.Close(); });
                t.Start();
                var data = new MemoryStream();
                mt.DataOutputStream.CopyTo(data);
                t.Join();
                // Finish is called after the output has been read to its end.
                mt.Finish();
                // The output bytes equal the input, and the detected format and frame count are
                // read afterwards.
                Assert.Equal(mp3, data.ToArray());
                Assert.Equal(MediaToolExitCode.Success, mt.ExitCode);
                Assert.Equal(44100, mt.Format.SampleRate);
                Assert.Equal(MediaToolInputFormat.Mp3, mt.Format.Format);
                Assert.Equal(1152, mt.FrameCount);
                Assert.Equal(2, mt.StreamParameters.Channels);

                // A file that is no media: the reaper script.
                var bad = new MediaTool() { MediaUrl = Path.Combine(dir, "processreaper") };
                bad.Start();
                Assert.Throws<MediaToolCorruptMediaException>(() => bad.Finish());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        // Work posted to an event loop runs on its thread; Send waits; Stop ends the loop.
        [Fact]
        public void ThreadingHelpers()
        {
            var loop = new EventLoop();
            var t = new Thread(loop.Start);
            t.Start();
            // The context exists only once the loop is running on thread t, so the test waits for
            // it.
            WaitFor(() => loop.SynchronizationContext != null);
            int ran = 0, onthread = 0;
            // Post queues the increment; Send after it waits for its own work. The test expects
            // ran to be 2 right after Send returns, which relies on the posted item running first.
            loop.SynchronizationContext.Post(_ => ran++, null);
            loop.SynchronizationContext.Send(_ => { ran++; onthread = Thread.CurrentThread.ManagedThreadId; }, null);
            Assert.Equal(2, ran);
            Assert.Equal(t.ManagedThreadId, onthread);
            var nested = new ManualResetEventSlim();
            // A Send made from the loop's own thread must not deadlock; the event is set within 5
            // seconds.
            loop.SynchronizationContext.Post(_ => loop.SynchronizationContext.Send(__ => nested.Set(), null), null);
            Assert.True(nested.Wait(5000));
            loop.Stop();
            Assert.True(t.Join(5000));

            var wq = new WorkQueueThread<int>();
            var got = new List<int>();
            wq.ProcessRequest += x => { lock (got) got.Add(x); };
            wq.Start();
            wq.QueueRequest(1);
            wq.QueueRequest(2);
            WaitFor(() => { lock (got) return got.Count == 2; });
            // Requests are processed in the order they were queued.
            Assert.Equal(new[] { 1, 2 }, got);
            nested.Reset();
            // The same nested Post and Send check, on the work queue's context.
            wq.SynchronizationContext.Post(_ => wq.SynchronizationContext.Send(__ => nested.Set(), null), null);
            Assert.True(nested.Wait(5000));
            wq.Stop();

            var ws = new WorkStack<int>();
            ws.Push(1);
            ws.Push(2);
            int v;
            // The stack hands out the last item pushed first. A zero-timeout Pop still takes the
            // remaining 1; the next Pop waits 10 ms on the empty stack and returns false.
            ws.Pop(out v);
            Assert.Equal(2, v);
            Assert.True(ws.Pop(out v, TimeSpan.Zero));
            Assert.False(ws.Pop(out v, TimeSpan.FromMilliseconds(10)));
        }

        // A seekable stream over HTTP range requests against a local listener.
        [Fact]
        public void SeekableHttpStreamReadsRanges()
        {
            var body = new byte[1000];
            // Byte values wrap at 256: for example, i = 40 gives 280, stored as 24.
            for (int i = 0; i < body.Length; i++) body[i] = (byte)(i * 7);
            var listener = new HttpListener();
            int port = 0;
            // A TcpListener on port 0 picks a free port, which is released and then taken by the
            // HttpListener. If binding fails, a new listener is tried, up to five retries; a sixth
            // failure propagates.
            for (int tries = 0; ; tries++)
            {
                var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                l.Start();
                port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                try { listener.Start(); break; }
                catch (HttpListenerException) when (tries < 5) { listener = new HttpListener(); }
            }
            var ranges = new List<string>();
            var server = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var ctx = listener.GetContext();
                        var range = ctx.Request.Headers["Range"];
                        lock (ranges) ranges.Add(range);
                        var se = range.Substring("bytes=".Length).Split('-');
                        // The end of a range is clamped to the last byte. For example,
                        // "bytes=900-1199" serves 900 to 999, which is 100 bytes.
                        int s = int.Parse(se[0]), e = Math.Min(int.Parse(se[1]), body.Length - 1);
                        ctx.Response.StatusCode = 206;
                        ctx.Response.Headers["Content-Range"] = "bytes " + s + "-" + e + "/" + body.Length;
                        ctx.Response.ContentLength64 = e - s + 1;
                        ctx.Response.OutputStream.Write(body, s, e - s + 1);
                        ctx.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true };
            server.Start();
            try
            {
                // The expected first request, "bytes=0-299", shows reads going out in 300-byte
                // chunks.
                var st = new SeekableHttpStream("http://127.0.0.1:" + port + "/f", true, 300);
                Assert.Equal(1000, st.Length);
                st.Position = 590;
                var buf = new byte[20];
                Assert.Equal(20, st.Read(buf, 0, 20));
                Assert.Equal(body.Skip(590).Take(20), buf);
                st.Position = 990;
                // At position 990 only 10 bytes remain, so a read of 20 returns 10.
                Assert.Equal(10, st.Read(buf, 0, 20));
                Assert.Equal(body.Skip(990), buf.Take(10));
                lock (ranges) Assert.Contains("bytes=0-299", ranges);
            }
            finally
            {
                listener.Stop();
            }
        }

        // Collections and text helpers.
        [Fact]
        public void CollectionsAndTextHelpers()
        {
            // Add returns true only for a value's first add, and Remove returns true only when its
            // count reaches zero. The array comes back as "a", "b" though "b" was added first.
            // Removing a value no longer held throws.
            var rc = new RefCounter<string>(true);
            Assert.True(rc.Add("b"));
            Assert.False(rc.Add("b"));
            Assert.True(rc.Add("a"));
            Assert.Equal(new[] { "a", "b" }, rc.ToArray());
            Assert.Equal(2u, rc.EnumerateWithCount.Single(kv => kv.Key == "b").Value);
            Assert.False(rc.Remove("b"));
            Assert.True(rc.Remove("b"));
            Assert.False(rc.Contains("b"));
            Assert.Throws<Exception>(() => rc.Remove("b"));
            // With a case-insensitive comparer, "x" counts as the existing "X", and the first
            // spelling is the one kept.
            var ci = new RefCounter<string>(StringComparer.OrdinalIgnoreCase);
            ci.Add("X");
            Assert.False(ci.Add("x"));
            var arr = new string[1];
            ci.CopyTo(arr, 0);
            Assert.Equal("X", arr[0]);

            // Entries expire 100 ms after being set. After 150 ms the key is gone from
            // ContainsKey, the indexer and Keys, and it can be added again.
            var dd = new DecayDictionary<string, int>(TimeSpan.FromMilliseconds(100));
            dd["k"] = 1;
            Assert.True(dd.ContainsKey("k"));
            Thread.Sleep(150);
            Assert.False(dd.ContainsKey("k"));
            Assert.Throws<KeyNotFoundException>(() => dd["k"]);
            Assert.Empty(dd.Keys);
            dd.Add("k", 2);
            // Removing a pair whose value does not match leaves the entry in place.
            Assert.False(dd.Remove(new KeyValuePair<string, int>("k", 3)));
            Assert.Equal(2, dd["k"]);

            // Enqueue and Dequeue keep their order; a pushed item goes first.
            var work = new WorkList<int>();
            work.Enqueue(1);
            work.Enqueue(2);
            work.Push(0);
            work.Dequeue(out int first);
            work.Dequeue(out int second);
            Assert.Equal((0, 1), (first, second));

            // Matching ignores case, and é matches e. Matching "yonce k" against "Beyoncé" fails,
            // because no " k" follows there.
            Assert.True(UnicodeSubstringHelper.Contains("Beyoncé Knowles", "YONCE"));
            Assert.False(UnicodeSubstringHelper.Contains("Beyoncé", "yonce k"));

            var g = Guid.NewGuid();
            // The short encoding is 22 characters. DecodeGUID accepts both the short and the long
            // encoding and throws on text that is too short.
            Assert.Equal(22, UID.EncodeGUID(g).Length);
            Assert.Equal(g, UID.DecodeGUID(UID.EncodeGUID(g)));
            Assert.Equal(g, UID.DecodeGUID(UID.EncodeGUIDLong(g)));
            Assert.Throws<Exception>(() => UID.DecodeGUID("short"));

            var zone = new Sooid((byte)SooidType.Zone, "z1");
            // TryFind returns the entry of the requested type, and null for an empty array.
            Assert.Equal(zone, SooidUtil.TryFind(new[] { new Sooid((byte)SooidType.StoreAlbum, "a"), zone }, SooidType.Zone));
            Assert.Null(SooidUtil.TryFind(new Sooid[0], SooidType.Zone));
        }

        // A ligature takes two search letters and one outer character; a combining mark takes
        // none; any other non-ASCII character matches only a letter it is listed for.
        [Fact]
        public void UnicodeSubstringLigaturesMarksAndVariants()
        {
            Assert.True(UnicodeSubstringHelper.Contains("Cæsar", "caesar"));
            // "ß" counts for the two letters "ss", and the combining accent after "Cafe" is
            // skipped.
            Assert.True(UnicodeSubstringHelper.Contains("Straße", "strasse"));
            Assert.True(UnicodeSubstringHelper.Contains("Cafe\u0301 noir", "cafe noir"));
            Assert.True(UnicodeSubstringHelper.Contains("Ǟ", "a"));
            // Each pair must fail to match; the message names the pair that matched.
            foreach (var (outer, inner) in new[] { ("Ǔ", "a"), ("Дом", "a"), ("Привет", "p"), ("№", "1"), ("é", "m"), ("α", "b") })
                Assert.False(UnicodeSubstringHelper.Contains(outer, inner), outer + " " + inner);
        }
    }
}
