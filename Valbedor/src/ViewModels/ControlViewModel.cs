/*
 * Drives a control screen for one networked device. It turns button, list, menu and volume-dial
 * input into text commands such as #MSR, #MVM, #MSV and #SVN, and sends them through the connected
 * client's SendAction_Async. InitClient stores the ControlItem whose client and feedback state the
 * handlers read, records the device IP and sets the volume indicator colour. Device feedback, ping
 * timeouts and dial events arrive through subscriptions made in InitEvents and removed in
 * UnloadAsync. Volume sends are throttled, and menu-value sends are only let through between a
 * start and an end command, with a closing send of the final value.
 */
using Valbedor.Models;
using Valbedor.Utils;
using Valbedor.Views;
using ControlTCP;
using ControlTCP.Models;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using MenuItem = ControlTCP.Models.MenuItem;

namespace Valbedor.ViewModels
{
    public class ControlViewModel : GlobalViewModel
    {
        //Connection
        ControlItem _Control;

        Color volumeProgressColour;

        bool fn_IsVisible;

        public ICommand ShowSourceListCommand { get; set; }
        public ICommand ShowTopMenuCommand { get; set; }
        public ICommand ShowConfigurationCommand { get; set; }
        public ICommand ShowUserGuideCommand { get; set; }
        public ICommand MSR_Command { get; set; }

        public ICommand MSRFn_Command { get; set; }
        public ICommand Menu_Command { get; set; }
        public ICommand MVM_Command { get; set; }
        public ICommand MVP_Command { get; set; }
        public ICommand MSV_Command { get; set; }
        public ICommand MSV_Button_Command { get; set; }
        public ICommand MSV_Start_Command { get; set; }
        public ICommand MSV_End_Command { get; set; }
        public ICommand MenuStore_Command { get; set; }
        public ICommand MenuClear_Command { get; set; }
        public ICommand OpenApp_Command { get; set; }
        public ICommand EditURL_Command { get; set; }
        public ICommand ClearDebug_Command { get; set; }

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the same ControlItem is
        /// set again.
        /// </summary>
        public ControlItem Control
        {
            get
            {
                return _Control;
            }
            set
            {
                _Control = value;
                OnPropertyChanged(nameof(Control));
            }
        }

        public Color VolumeProgressColour
        {
            get => volumeProgressColour;
            // SetProperty raises PropertyChanged only when the colour actually changes.
            set => SetProperty(ref volumeProgressColour, value);
        }

        public bool Fn_IsVisible
        {
            get => fn_IsVisible;
            set => SetProperty(ref fn_IsVisible, value);
        }


        SourceItem _selectedSource;
        /// <summary>
        /// Works as a one-shot trigger for the source list rather than holding a lasting selection.
        /// </summary>
        public SourceItem SelectedSource
        {
            get
            {
                return _selectedSource;
            }
            set
            {
                _selectedSource = value;
                OnPropertyChanged(nameof(SelectedSource));
                if (_selectedSource == null)
                    return;
                // Sends the chosen source, then resets to null. The nested set raises
                // PropertyChanged and returns at the null check, so the list loses its selection
                // and choosing the same source again is a fresh non-null set.
                SourceList_ItemSelected(_selectedSource);
                SelectedSource = null;
            }
        }


        /// <summary>
        /// Colours for the three volume indicator states. Standby is checked before mute, and mute
        /// before active.
        /// </summary>
        Color _ProgressStandby = Color.FromHex("95000000");
        Color _ProgressActive = Color.FromHex("7422EA");
        Color _ProgressMute = Color.FromHex("EA224D");

        ObservableCollection<DebugLog> debugLog;
        public ObservableCollection<DebugLog> DebugLog
        {
            get => debugLog;
            set
            {
                debugLog = value;
                OnPropertyChanged(nameof(DebugLog));
            }
        }


        /// <summary>
        /// Binds each command to its handler. Command&lt;T&gt; handlers receive the view's
        /// CommandParameter, such as a source code string or a MenuItem.
        /// </summary>
        public ControlViewModel()
        {
            ShowSourceListCommand = new Command(ShowSourceList);
            ShowTopMenuCommand = new Command(ShowTopMenu);
            ShowConfigurationCommand = new Command(ShowConfiguration);
            ShowUserGuideCommand = new Command(ShowUserGuide);
            MSR_Command = new Command<string>(MSR_Action);
            MSRFn_Command = new Command(Fn_Toggle);
            
            MVM_Command = new Command<MenuItem>(MVM_Action);
            MVP_Command = new Command<MenuItem>(MVP_Action);
            MSV_Command = new Command<MenuItem>(MSV_Action);
            MSV_Button_Command = new Command<MenuItem>(MSV_Button_Action);
            MSV_Start_Command = new Command(MSV_Start);
            MSV_End_Command = new Command<MenuItem>(MSV_End);
            MenuStore_Command = new Command(MenuStore_Action);
            MenuClear_Command = new Command(MenuClear_Action);
            OpenApp_Command = new Command<string>(OpenApp);
            EditURL_Command = new Command(ShowEditURL);
            ClearDebug_Command = new Command(ClearDebug);
            DebugLog = new ObservableCollection<DebugLog>();

            // Subscribes to device events right away. The handlers read Control, so they rely on
            // InitClient having set it before those events fire.
            InitEvents();
        }

        /// <summary>
        /// Undoes InitEvents so this view model stops receiving device and dial events. On iOS it
        /// also clears the stored last control IP.
        /// </summary>
        public Task UnloadAsync()
        {
            FeedbackStatus.ReceivedEvent -= FeedbackStatus_PropertyChanged;
            ConnectionStatus.PingTimeOutEvent -= ConnectionStatus_PingTimeOutEvent;
            CircleProgress.VolumeEvent -= CircleProgress_VolumeEvent;
            CircleProgress.VolumeEndEvent -= CircleProgress_VolumeEndEvent;

            if (Device.RuntimePlatform == "iOS")
            {
                DeviceConnections.TCP_LastControlIP = null;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Binds the view model to a device. It stores the device, records its IP as the last one
        /// used, sets the indicator colour on the main thread and re-registers the event handlers.
        /// </summary>
        public void InitClient(ControlItem control)
        {
            Control = control;

            DeviceConnections.TCP_LastControlIP = control.IPAddress;

            // IsBusy and the colour are updated on the main thread. Because standby is checked
            // first, a muted device in standby shows the standby colour.
            Device.BeginInvokeOnMainThread(() =>
            {
                IsBusy = false;
                if (Control.Client.FeedbackStatus.FeedbackModel.Standby)
                {
                    VolumeProgressColour = _ProgressStandby;
                    return;
                }

                else if (Control.Client.FeedbackStatus.FeedbackModel.Mute)
                {
                    VolumeProgressColour = _ProgressMute;
                    return;
                }

                else
                {
                    VolumeProgressColour = _ProgressActive;
                    return;
                }
            });

            // InitEvents removes each handler before adding it, so running it here after the
            // constructor already did leaves exactly one subscription per handler.
            InitEvents();
        }

        void InitEvents()
        {
            FeedbackStatus.ReceivedEvent -= FeedbackStatus_PropertyChanged;
            ConnectionStatus.PingTimeOutEvent -= ConnectionStatus_PingTimeOutEvent;
            CircleProgress.VolumeEvent -= CircleProgress_VolumeEvent;
            CircleProgress.VolumeEndEvent -= CircleProgress_VolumeEndEvent;
            FeedbackStatus.ReceivedEvent += FeedbackStatus_PropertyChanged;
            ConnectionStatus.PingTimeOutEvent += ConnectionStatus_PingTimeOutEvent;
            CircleProgress.VolumeEvent += CircleProgress_VolumeEvent;
            CircleProgress.VolumeEndEvent += CircleProgress_VolumeEndEvent;
        }

        /// <summary>
        /// Only a timeout for this screen's device IP closes the page. Timeouts from other clients
        /// are ignored.
        /// </summary>
        void ConnectionStatus_PingTimeOutEvent(object sender, Base client)
        {
            if (client.ip == Control.IPAddress)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    Application.Current.MainPage.Navigation.PopAsync();
                });
            }
        }

        /// <summary>
        /// Ignores the event argument and re-reads the current feedback from Control.Client,
        /// recomputing the colour with the same precedence as InitClient. Exceptions are written to
        /// the console instead of propagating.
        /// </summary>
        void FeedbackStatus_PropertyChanged(object sender, FeedbackModel e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    if (Control.Client.FeedbackStatus.FeedbackModel.Standby)
                    {
                        VolumeProgressColour = _ProgressStandby;
                    }

                    else if (Control.Client.FeedbackStatus.FeedbackModel.Mute)
                    {
                        VolumeProgressColour = _ProgressMute;
                    }
                    else
                    {
                        VolumeProgressColour = _ProgressActive;
                    }

                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
        });
        }

        void Fn_Toggle()
        {
            Fn_IsVisible = !Fn_IsVisible;
        }

        void SourceList_ItemSelected(SourceItem selectedSource)
        {
            // A source whose Command is HDMI1 sends "#MSR HDMI1".
            ActionSend("#MSR " + selectedSource.Command);
            ShowSourceList();
        }

        void ShowConfiguration()
        {
            // Opens the device's web configuration at its IP and titles the page with the device
            // ID from feedback. The top menu is hidden before the page is pushed.
            var page = new ControlWebView(Control.IPAddress);
            page.Title = Control.Client.FeedbackStatus.FeedbackModel.ID + " Configuration";
            TopMenu_IsVisible = false;
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.Navigation.PushAsync(page);

            });
        }

        void ShowUserGuide()
        {
            // The path is the IP, a slash, then the ID joined directly to UserGuide.pdf, so an ID
            // of X1 gives <ip>/X1UserGuide.pdf.
            var page = new ControlWebView(Control.IPAddress + "/" + Control.Client.FeedbackStatus.FeedbackModel.ID + "UserGuide.pdf");
            page.Title = Control.Client.FeedbackStatus.FeedbackModel.ID + " User Guide"; 
            TopMenu_IsVisible = false;
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Application.Current.MainPage.Navigation.PushAsync(page);

            });
        }

        /// <summary>
        /// Dial moves are ignored in standby. While SVNTimer is non-null, further moves start
        /// nothing, so at most one delayed send is pending, and it carries the value captured when
        /// its timer was created.
        /// </summary>
        void CircleProgress_VolumeEvent(object sender, string e)
        {
            if (Control.Client.FeedbackStatus.FeedbackModel.Standby)
                return;
            if(SVNTimer == null)
            (SVNTimer = new SendTimer(TimeSpan.FromMilliseconds(200), () => Action_SVN(e))).Start();
        }


        /// <summary>
        /// Set while an #SVN send is in flight. It blocks overlapping sends and is polled by the
        /// end handler.
        /// </summary>
        bool vol;
        SendTimer SVNTimer;

        /// <summary>
        /// Sends one #SVN value unless another is already in flight. The finally clears the flag
        /// and the timer even if sending throws, so the next dial move can schedule a new send.
        /// </summary>
        public async Task Action_SVN(string cmd)
        {
            if (vol)
                return;
            vol = true;
            try
            {
                await Control.Client.SendAction_Async("#SVN " + cmd);
            }
            finally
            {
                vol = false;
                SVNTimer = null;
            }
        }

     
        async void CircleProgress_VolumeEndEvent(object sender, string e)
        {

            // In standby the final dial value isn't sent either.
            if (Control.Client.FeedbackStatus.FeedbackModel.Standby)
                return;

            // A send still waiting on its timer is dropped, and any in-flight one is awaited
            // (25 ms polls), so the final value is always sent last and not overtaken.
            SVNTimer?.Stop();
            while (vol)
            {
                await Task.Delay(25);
            }
            // After the final value is sent, the feedback IsSending flag is cleared and the timer
            // slot is freed for the next drag.
            await Control.Client.SendAction_Async("#SVN " + e);
            Control.Client.FeedbackStatus.IsSending = false;
            SVNTimer = null;
        }

        /// <summary>
        /// Sends a source command taken from a button parameter, and hides the source list if it is
        /// showing.
        /// </summary>
        void MSR_Action(string cmd)
        {
            ActionSend("#MSR " + cmd);

            if (SourceList_IsVisible)
                SourceList_IsVisible = false;
        }

        void MVM_Action(MenuItem menuItem)
        {
            // Menu keys are sent in double quotes, so key Bass gives #MVM "Bass". MVP_Action uses
            // the same form.
            ActionSend("#MVM \"" + menuItem.MenuKey + "\"");
        }

        void MVP_Action(MenuItem menuItem)
        {
            ActionSend("#MVP \"" + menuItem.MenuKey + "\"");
        }

        /// <summary>
        /// Continuous value changes are sent only while MenusStatus.isSending is true, which is
        /// between MSV_Start and MSV_End. Outside that window they are dropped.
        /// </summary>
        void MSV_Action(MenuItem menuItem)
        {
            if (!Control.Client.MenusStatus.isSending)
                return;
            // Key Bass with MenuRaw 5 sends #MSV "Bass" 5.
            ActionSend("#MSV \"" + menuItem.MenuKey + "\" " + menuItem.MenuRaw.ToString());
        }

        /// <summary>
        /// Sends the value whether or not isSending is set.
        /// </summary>
        void MSV_Button_Action(MenuItem menuItem)
        {
            ActionSend("#MSV \"" + menuItem.MenuKey + "\" " + menuItem.MenuRaw.ToString());
        }

        void MSV_Start()
        {
            Control.Client.MenusStatus.isSending = true;
        }

        /// <summary>
        /// Waits 500 ms, stops the live sends by clearing isSending, then sends the item's value
        /// once more as the final setting.
        /// </summary>
        async void  MSV_End(MenuItem menuItem)
        {
            await Task.Delay(500);
            Control.Client.MenusStatus.isSending = false;
            ActionSend("#MSV \"" + menuItem.MenuKey + "\" " + menuItem.MenuRaw.ToString());
        }

        void MenuStore_Action()
        {
            ActionSend("#MST");
        }

        void MenuClear_Action()
        {
            ActionSend("#MCL");
        }

        /// <summary>
        /// Fire-and-forget: callers return before the send completes and can't observe whether it
        /// failed.
        /// </summary>
        async void ActionSend(string action)
        {
            await Control.Client.SendAction_Async(action);
        }

        /// <summary>
        /// Clearing is posted to the main thread rather than done on the calling thread.
        /// </summary>
        void ClearDebug()
        {
            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    DebugLog.Clear();
                });
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Appends an entry tagged Received with the raw message and the current local time. Any
        /// exception while adding is swallowed.
        /// </summary>
        void Message_Recieved_Debug(object sender, string e)
        {
            try
            {
                DebugLog.Add(new DebugLog()
                {
                    Command = e,
                    SendReceive = "Received: ",
                    DateTimeNow = DateTime.Now
                });
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Builds the same kind of entry as the received log, but tagged Sent and with CRLF
        /// appended to the command text.
        /// </summary>
        void Message_Sent_Debug(object sender, string e)
        {
            try
            {
                DebugLog.Add(new DebugLog()
                {
                    Command = (e + "\r\n"),
                    SendReceive = "Sent: ",
                    DateTimeNow = DateTime.Now
                });
            }
            catch (Exception)
            { }
        }
    }
}
