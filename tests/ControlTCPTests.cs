/*
 * Tests the TCP client Base against LoopbackZone, a listener on a free loopback port that can send
 * a greeting, records each line it reads up to a carriage return, and writes back whatever the
 * answer function returns. Connected opens the connection, checks State and calls Listen before a
 * test sends anything, so replies and pushed lines are handled. The cases cover parsing identity
 * and status, standby, action replies and timeout, a blank greeting line, a NAK to a query, a zone
 * that drops the connection, and a connection nobody accepts.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ControlTCP;
using Xunit;

namespace Tests
{
    /// <summary>A listener on 127.0.0.1 that plays one zone: it pushes its greeting, then answers each CR-ended line.</summary>
    sealed class LoopbackZone : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port, which Port reads back after Start.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Tests call Take on this collection, which blocks until the zone thread has read the next
        /// line, so lines come out in arrival order.
        /// </summary>
        public readonly BlockingCollection<string> Received = new BlockingCollection<string>();
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public LoopbackZone(string greeting, Func<string, string> answer)
        {
            listener.Start();
            Task.Run(async () =>
            {
                // Only one client is accepted; once it closes the read loop ends, and no further
                // connection is served.
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                // Replies end in CRLF, while incoming lines are cut at CR alone, with no handling
                // for LF.
                void Send(string line) { var b = Encoding.ASCII.GetBytes(line + "\r\n"); stream.Write(b, 0, b.Length); }
                if (greeting != null) Send(greeting);
                var line = new StringBuilder();
                int c;
                while ((c = stream.ReadByte()) >= 0)
                {
                    if (c != '\r') { line.Append((char)c); continue; }
                    Received.Add(line.ToString());
                    // If answer throws, the task stops, and using disposes the client, closing the
                    // connection; the dropped-zone test relies on this.
                    var reply = answer(line.ToString());
                    if (reply != null) Send(reply);
                    line.Clear();
                }
            });
        }

        /// <summary>
        /// Stopping the listener does not close a connection that was already accepted.
        /// </summary>
        public void Dispose() => listener.Stop();
    }

    public class ControlTCPTests
    {
        public ControlTCPTests() => TestPlatform.Init();

        static async Task<Base> Connected(LoopbackZone zone)
        {
            var client = new Base();
            Assert.True(await client.Connect("127.0.0.1", zone.Port));
            Assert.Equal(TCPState.Connected, client.State);
            // Listen starts after State has been checked as Connected.
            client.Listen();
            return client;
        }

        [Fact]
        public async Task ConnectReadsIdentityAndProductStatus()
        {
            using var zone = new LoopbackZone("!PID ZoneName:\"Kitchen\" Product:\"251\" VersionNumber:\"1.2\" SerialNumber:\"A1\"",
                line => line == "?PGS" ? "*PGS Standby:\"On\" Source:\"CD\" Legend:\"CD  \" Input:\"Analog\" Mute:\"Unmute\" Volume:\"42\"" : null);
            var client = await Connected(zone);

            await client.FeedbackStatus.Query_ProductStatus(client);

            var model = client.FeedbackStatus.FeedbackModel;
            Assert.Equal("Kitchen", model.ZoneName);
            Assert.Equal("251", model.ID);
            // Product expands ID "251" into a longer name, and ControlIP is the host that was
            // passed to Connect.
            Assert.Equal("251 Powered Zone Controller", model.Product);
            Assert.Equal("127.0.0.1", model.ControlIP);
            Assert.Equal("42", model.Volume);
            // The legend "CD  " in the status reply reads back without its trailing spaces.
            Assert.Equal("CD", model.Legend);
            Assert.False(model.Standby);
            Assert.False(model.Mute);
            client.Disconnect();
        }

        [Fact]
        public async Task StandbyReplyBlanksTheLabels()
        {
            using var zone = new LoopbackZone(null,
                line => "*PGS Standby:\"Standby\" Source:\"CD\" Legend:\"CD\" Input:\"\" Mute:\"Mute\" Volume:\"0\"");
            var client = await Connected(zone);

            await client.FeedbackStatus.Query_ProductStatus(client);

            Assert.True(client.FeedbackStatus.FeedbackModel.Standby);
            Assert.Equal(".", client.FeedbackStatus.FeedbackModel.Legend);
            client.Disconnect();
        }

        [Fact]
        public async Task ActionsEndOnAnyAnswerAndTimeOutWithout()
        {
            using var zone = new LoopbackZone(null, line => line switch
            {
                "#MSR SB" => "*ACK",
                "#MSR MU" => "*NAK",
                _ => null
            });
            var client = await Connected(zone);

            // ACK and NAK both end an action as true, while "#MSR DI" gets no answer, so that
            // action times out and returns false.
            Assert.True(await client.SendAction_Async("#MSR SB"));
            Assert.True(await client.SendAction_Async("#MSR MU"));
            Assert.False(await client.SendAction_Async("#MSR DI"));
            // All three lines reached the zone in order, including the one left unanswered.
            Assert.Equal(new[] { "#MSR SB", "#MSR MU", "#MSR DI" }, new[] { zone.Received.Take(), zone.Received.Take(), zone.Received.Take() });
            client.Disconnect();
        }

        [Fact]
        public async Task ABlankLineIsSkippedAQueryEndsOnANakAndAClosedZoneDisconnects()
        {
            // The greeting starts with an empty line, which the client must skip before it parses
            // the !PID line.
            using var zone = new LoopbackZone("\r\n!PID ZoneName:\"Kitchen\" Product:\"251\" VersionNumber:\"1.2\" SerialNumber:\"A1\"",
                line => line == "?XYZ" ? "*NAK" : throw new IOException("the zone goes away"));
            var client = await Connected(zone);

            // A *NAK reply still completes the query, and it is returned as the reply text.
            Assert.StartsWith("*NAK", await client.SendQuery_Async("?XYZ"));
            // Polls for up to 5 s until the greeting has been parsed into ZoneName.
            for (int i = 0; i < 50 && client.FeedbackStatus.FeedbackModel.ZoneName == null; i++) await Task.Delay(100);
            Assert.Equal("Kitchen", client.FeedbackStatus.FeedbackModel.ZoneName);
            // This command makes the zone throw and close, and polling for up to 5 s then finds
            // State Disconnected.
            client.SendCommand("#MSR SB");
            for (int i = 0; i < 50 && client.State == TCPState.Connected; i++) await Task.Delay(100);
            Assert.Equal(TCPState.Disconnected, client.State);
        }

        [Fact]
        public async Task ConnectToNothingFails()
        {
            // Binding a port and releasing it leaves a port with no listener, so the connection is
            // refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var client = new Base();
            Assert.False(await client.Connect("127.0.0.1", port));
            Assert.Equal(TCPState.Disconnected, client.State);
            // Without a connection, SendQuery_Async returns null.
            Assert.Null(await client.SendQuery_Async("?PGS"));
        }
    }
}
