/*
 * Manages one TCP connection to a controlled device and the bindable status objects that its
 * messages update. Connect opens the socket with a 2-second limit and creates a Parser bound to
 * the four status objects. Listen then loops on a background task, reading bytes and splitting
 * them into newline-terminated lines. Each line goes to the Parser and to the static
 * ReceivedEvent. Outgoing text is ASCII followed by a carriage return. SendCommand does not wait
 * for a reply, SendQuery_Async polls the latest received line for a matching reply, and
 * SendAction_Async collects lines through ReceivedEvent until an ACK, NAK or ERR line arrives.
 */
using System;
using MvvmHelpers;
using System.Net.Sockets;
using System.Net;
using System.Threading.Tasks;
using System.Text;
using ControlTCP.Models;
using System.Threading;
using Xamarin.Forms;
using ControlTCP.Utils;
using System.Collections;


namespace ControlTCP
{
    public class Base : BaseViewModel
    {
        /// <summary>
        /// streamResponse accumulates characters across reads until a newline completes a line, so
        /// a line split over two reads is joined before parsing.
        /// </summary>
        private string streamData, streamResponse;
        private NetworkStream sendStream, streamRead;
        private Parser parser;
        public string ip;
        private FeedbackStatus feedbackStatus;
        private MenusStatus menusStatus;
        private MSRLegendsStatus msrLegendsStatus;
        private ConnectionStatus connectionStatus;
        public TcpClient tcpClient;
        private bool connectResult;
        /// <summary>
        /// Created anew by each SendAction_Async and filled by Action_ReceivedEvent from the read
        /// thread while that action waits.
        /// </summary>
        private Queue actionQueue;
        /// <summary>
        /// True while an action is awaiting its reply; any SendAction_Async call made in that
        /// window returns false without sending.
        /// </summary>
        private bool actionAwaitResult;
        private bool actionReturn;
        /// <summary>
        /// quereyStreamRespsonse holds the most recent complete line written by the read loop;
        /// SendQuery_Async clears it before sending and then polls it.
        /// </summary>
        private string quereyStreamRespsonse, quereyReturn;
        public static event EventHandler<string> ReceivedEvent;
        /// <summary>
        /// Static, so every Base instance raises and shares the same event; sender and argument are
        /// both the line text.
        /// </summary>
        public static void ReceivedMessageEvent(string value) => ReceivedEvent?.Invoke(value, value);
        public static event EventHandler<string> SentEvent;
        public static void SentMessageEvent(string value) => SentEvent?.Invoke(value, value);
        public event EventHandler<TCPState> StateChanged;
        private SendTimer timerSendingSVN;
        /// <summary>
        /// True while Action_SVN has a volume send in flight; further volume sends are dropped
        /// until it clears.
        /// </summary>
        private bool sendingSVN_Volume;
        /// <summary>
        /// Cancelled by Disconnect, which also cuts short the post-connect delay in Connect.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private TCPState state;
        
        /// <summary>
        /// Read-only; it changes only through OnStateChanged.
        /// </summary>
        public TCPState State
        {
            get { return state; }
        }
        
        public FeedbackStatus FeedbackStatus
        {
            get { return feedbackStatus; }
            set
            {
                feedbackStatus = value;
                OnPropertyChanged(nameof(feedbackStatus));
            }
        }

        public MenusStatus MenusStatus
        {
            get { return menusStatus; }
            set
            {
                menusStatus = value;
                OnPropertyChanged(nameof(menusStatus));
            }
        }
        public MSRLegendsStatus MSRLegendsStatus
        {
            get { return msrLegendsStatus; }
            set
            {
                msrLegendsStatus = value;
                OnPropertyChanged(nameof(MSRLegendsStatus));
            }
        }

        public ConnectionStatus ConnectionStatus
        {
            get { return connectionStatus; }
            set
            {
                connectionStatus = value;
                OnPropertyChanged(nameof(ConnectionStatus));
            }
        }

        public Base()
        {
            state = TCPState.Idle;
            // An IPv6 socket with DualMode also reaches IPv4 hosts through IPv4-mapped addresses,
            // which is why clientGetStream strips the "::ffff:" prefix.
            tcpClient = new System.Net.Sockets.TcpClient(AddressFamily.InterNetworkV6);
            tcpClient.Client.DualMode = true;
            
            FeedbackStatus = new FeedbackStatus();
            MenusStatus = new MenusStatus();
            MSRLegendsStatus = new MSRLegendsStatus();
            ConnectionStatus = new ConnectionStatus(this);
            _cancellationTokenSource = new CancellationTokenSource();
            
        }

        public bool IsAddressValid(string addrString)
        {
            // Checks only that the text parses as an IPv4 or IPv6 address; the parsed value is
            // discarded.
            return IPAddress.TryParse(addrString, out _);
        }

        public async Task<bool> Connect(string ip, int port)
        {
            this.ip = ip;
            // Returns false without reconnecting when already connected; the ip field is still
            // overwritten first.
            if (state == TCPState.Connected)
            {
                return false;
            }

          
            await Task.Run(async () =>
            {
                try
                {
                    // Blocks this worker thread for up to 2000 ms; Wait returns false on timeout,
                    // and a refused connection throws from Wait into the catch below.
                    connectResult = tcpClient.ConnectAsync(IPAddress.Parse(ip), port).Wait(2000);

                    if (connectResult)
                    {
                        OnStateChanged(TCPState.Connected);
                        // The Parser is created only after a successful connect, so it always
                        // holds this instance's current status objects.
                        parser = new Parser(this, FeedbackStatus, MenusStatus, MSRLegendsStatus, ConnectionStatus);
                    }
                    else
                    {
                        OnStateChanged(TCPState.Disconnected);
                    }

                    // The 500 ms pause delays Connect's return; if Disconnect cancels it, the
                    // exception lands in the catch and reports Disconnected.
                    await Task.Delay(500, _cancellationTokenSource.Token);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    connectResult = false;
                    OnStateChanged(TCPState.Disconnected);
                }
            }, _cancellationTokenSource.Token);

            return connectResult;
        }

        /// <summary>
        /// Returns at once; the read loop runs on a thread-pool task only while State is Connected,
        /// so call it after Connect returns true.
        /// </summary>
        public void Listen()
        {
            try
            {
                Task.Run(() =>
                {
                    // Each pass performs one blocking read; OnStateChanged(Disconnected) from any
                    // thread ends the loop after the current read.
                    while (state == TCPState.Connected)
                    {
                        // get network stream from client
                        clientGetStream();

                        if (state == TCPState.Disconnected)
                            break;
                    }
                });
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Performs one blocking read of up to ReceiveBufferSize bytes, decodes it as UTF-8, and
        /// emits every newline-terminated line it completes.
        /// </summary>
        private void clientGetStream()
        {
            if (tcpClient != null)
            {
                Thread.Sleep(1);
                streamRead = tcpClient.GetStream();

                //get data from server in bytes
                byte[] receiveStream = new byte[tcpClient.ReceiveBufferSize];

                //read data from server
                int bytesRead = streamRead.Read(receiveStream, 0, tcpClient.ReceiveBufferSize);
                // Zero bytes means the peer closed the connection; setting Disconnected stops
                // Listen's loop.
                if (bytesRead == 0)
                {
                    OnStateChanged(TCPState.Disconnected);
                    return;
                }

                //converting bytes to string
                streamData = Encoding.UTF8.GetString(receiveStream, 0, bytesRead);

                // Example: reads "!OFF\n!SR" then "C 1\n" emit "!OFF\n" after the first read;
                // "!SR" waits in streamResponse until the second read completes "!SRC 1\n".
                foreach (char char_ in streamData)
                {
                    if (char_ == '\n')
                    {
                        // The newline stays in the emitted line, so handlers receive the
                        // terminator too.
                        streamResponse += char_;
                        //parsing response
                        var ip = ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address.ToString().Replace("::ffff:", "");
                        // Order per line: the Parser runs first, then ReceivedEvent listeners,
                        // then the line becomes visible to SendQuery_Async.
                        parser.MessageParser(ip, streamResponse);
                        ReceivedMessageEvent(streamResponse);
                        quereyStreamRespsonse = streamResponse;
                        streamResponse = "";
                    }
                    else
                    {
                        streamResponse += char_;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when Disconnected. The reply is matched by code: for msg "#PID", cmd is
        /// "#PID" and queryItem is "*PID", so the first polled line starting with "*PID" is
        /// returned. A "*NAK" line is returned as it is, and the whole wait is bounded to 2000 ms.
        /// </summary>
        public async Task<string> SendQuery_Async(string msg)
        {
            if (state == TCPState.Disconnected)
            {
                return null;
            }

            // msg must be at least 4 characters long, or Substring throws.
            var cmd = msg.Substring(0, 4);
            var queryItem = "*" + cmd.Remove(0, 1);
            // Cleared before sending so that an earlier line is not taken as this query's answer.
            quereyStreamRespsonse = "";

            try
            {
                //user NetworkStream for send and read
                sendStream = tcpClient.GetStream();
                //Using ASCII for convert data
                byte[] sendBuffer = (Encoding.ASCII.GetBytes(msg + (Convert.ToChar(13))));
                sendStream.Write(sendBuffer, 0, sendBuffer.Length);
                SentMessageEvent(msg);
            }
            catch (Exception e)
            {
                // A failed write is only logged; the reply wait below still runs.
                Console.WriteLine(e);
            }

            var queryDone = new CancellationTokenSource();
            quereyReturn = await MvvmHelpers.Utils.WithTimeout<string>(Task.Run(() =>
            {
                string result;
                // Spins without delay, rereading the shared field that the read thread overwrites.
                do
                {
                    if (string.IsNullOrEmpty(quereyStreamRespsonse))
                    {
                        result = "";
                    }
                    else
                    {
                        // A "*NAK" line (ignoring trailing CR/LF) ends the wait at once and is
                        // returned in place of the matching reply.
                        if (quereyStreamRespsonse.TrimEnd('\r', '\n') == "*NAK")
                        {
                            return quereyStreamRespsonse;
                        }
                        else
                        {
                            result = quereyStreamRespsonse;
                        }
                    }
                } while (!result.StartsWith(queryItem, StringComparison.Ordinal) && !queryDone.IsCancellationRequested);

                return result;
            }), 2000);
            // Cancelling after the wait stops the polling loop if it is still running, for example
            // after the timeout.
            queryDone.Cancel();

            return quereyReturn;
        }
        
        /// <summary>
        /// Stores the requested volume in the feedback model at once. If no SendTimer exists,
        /// Action_SVN(command) is invoked on this line, so the send starts immediately and its task
        /// is handed to the timer.
        /// </summary>
        public async void SendAction_SVN(string command)
        {
            FeedbackStatus.FeedbackModel.Volume = command;
            if (timerSendingSVN == null)
            {
                timerSendingSVN = new SendTimer(TimeSpan.FromMilliseconds(200), Action_SVN(command));
            };
 
        }
        
        public async Task Action_SVN(string command)
        {
            // A second request during an in-flight send is dropped; SendAction_FinalSVN delivers
            // the last value.
            if (sendingSVN_Volume)
            {
                return;
            } 
            // IsSending stays true across the intermediate sends until SendAction_FinalSVN clears
            // it.
            FeedbackStatus.IsSending = true;
            sendingSVN_Volume = true;
            await SendAction_Async("#SVN " + command);
            sendingSVN_Volume = false;
            // Clearing the timer lets the next SendAction_SVN call start a new send.
            timerSendingSVN = null;
        }
        
        /// <summary>
        /// Polls every 25 ms until any in-flight volume send finishes, then sends the final value.
        /// The device therefore ends on the last requested volume even if intermediate values were
        /// dropped.
        /// </summary>
        public async Task SendAction_FinalSVN(string command)
        {
            while (sendingSVN_Volume)
            {
                await Task.Delay(25);
            }
            await SendAction_Async("#SVN " + command);
            FeedbackStatus.IsSending = false;
            timerSendingSVN = null;
        }

        /// <summary>
        /// Returns false when Disconnected or while another action is waiting. It returns true once
        /// a reply starting with "*ACK", "*NAK" or "*ERR" arrives, so true does not mean the device
        /// accepted the command. A failed write disconnects and also returns true.
        /// </summary>
        public async Task<bool> SendAction_Async(string msg)
        {
            if (state == TCPState.Disconnected)
            {
                return false;
            }
            if (actionAwaitResult)
            {
                return false;
            }

            actionQueue = new Queue();
            actionAwaitResult = true;
            // Subscribes before writing so that a fast reply cannot arrive before the handler is
            // in place.
            ReceivedEvent += Action_ReceivedEvent;
            try
            {
                //user NetworkStream for send and read
                sendStream = tcpClient.GetStream();
                //Using ASCII for convert data
                byte[] sendBuffer = (Encoding.ASCII.GetBytes(msg + (Convert.ToChar(13))));
                sendStream.Write(sendBuffer, 0, sendBuffer.Length);
                SentMessageEvent(msg);
            }
            catch (Exception)
            {
                OnStateChanged(TCPState.Disconnected);
                Disconnect();
                return true;
            }

            // The local copy keeps the loop and the cleanup on this action's queue.
            var queue = actionQueue;
            var actionDone = new CancellationTokenSource();
            actionReturn = await MvvmHelpers.Utils.WithTimeout<bool>(Task.Run(() =>
            {
                bool result = false;
                do
                {
                    while (queue.Count > 0)
                    {
                        string item = null;
                        try
                        {
                            // Locks the queue because Action_ReceivedEvent enqueues from the read
                            // thread.
                            lock (queue)
                            {
                                item = queue.Dequeue().ToString();
                            }
                        }
                        catch (Exception)
                        {
                            // A failed dequeue also ends the wait as if a reply had arrived.
                            result = true;
                        }

                        if (!string.IsNullOrEmpty(item))
                        {
                            if (item.StartsWith("*ACK", StringComparison.Ordinal))
                            {
                                result = true;
                            }
                            else if (item.StartsWith("*NAK", StringComparison.Ordinal))
                            {
                                result = true;
                            }
                            else if (item.StartsWith("*ERR", StringComparison.Ordinal))
                            {
                                result = true;
                            }
                        }
                    }
                } while (!result && !actionDone.IsCancellationRequested);

                return result;
            }), 2000);
            // Stops the polling loop if the timeout ended the wait first.
            actionDone.Cancel();

            // The flag is cleared before the queue is emptied and the handler removed, so later
            // lines are no longer queued for this action.
            actionAwaitResult = false;
            lock (queue)
            {
                queue.Clear();
            }
            ReceivedEvent -= Action_ReceivedEvent;
            

            return actionReturn;

        }

        /// <summary>
        /// Sends only when Connected and does not wait for a reply; a failed write marks the
        /// connection Disconnected.
        /// </summary>
        public void SendCommand(string msg)
        {
            if (state != TCPState.Connected)
            {
                return;
            }

            try
            {
                //user NetworkStream for send and read
                sendStream = tcpClient.GetStream();
                //Using ASCII for convert data
                byte[] sendBuffer = (Encoding.ASCII.GetBytes(msg + (Convert.ToChar(13))));
                sendStream.Write(sendBuffer, 0, sendBuffer.Length);
                SentMessageEvent(msg);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error - Failed to Send: " + e);
                if (state == TCPState.Connected)
                {
                    OnStateChanged(TCPState.Disconnected);
                }
            }
        }


        /// <summary>
        /// Runs on the read thread for every received line while an action is waiting.
        /// </summary>
        private void Action_ReceivedEvent(object sender, string e)
        {
            var queue = actionQueue;
            lock (queue)
            {
                queue.Enqueue(e);
            }
        }

        /// <summary>
        /// Stops the ping timers, closes and releases the client and streams, then cancels the
        /// token. It does not change State; SendAction_Async sets Disconnected before calling it.
        /// </summary>
        public void Disconnect()
        {
            if (tcpClient != null)
            {
            
                try
                {
                    // Pings are stopped first so that no ping timer fires against the closing
                    // client.
                    ConnectionStatus.StopPing();
                    
                    tcpClient.Close();
                    tcpClient.Dispose();
                    tcpClient = null;
                    sendStream?.Dispose();
                    streamRead?.Dispose();
                    sendStream = null;
                    streamRead = null;
                    if (_cancellationTokenSource != null)
                    {
                        _cancellationTokenSource.Cancel();
                    }
                    Console.Write("CLOSED  " + ip + "\n");
           
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
        }
        /// <summary>
        /// The field is set before StateChanged is raised, so handlers reading State see the new
        /// value. Handlers run on the caller's thread, which may be the read thread.
        /// </summary>
        protected void OnStateChanged(TCPState state)
        {
            this.state = state;

            StateChanged?.Invoke(this, state);
        }
    }
}
