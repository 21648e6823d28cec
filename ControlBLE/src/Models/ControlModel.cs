/*
 * Mirrors a device's control state (standby, source, legend, input, mute and volume) as bindable
 * properties, and turns user actions into text commands sent through the shared Base object. State
 * arrives in two ways: Query_ProductStatus polls "?PGS" and fills every field, while the
 * handel…_Notification methods apply pushed OFF, VMU and SRC messages, each parsed with
 * StringParser.SmartSplit. Volume doubles as display text: "." in standby, a mute text when muted,
 * otherwise the level, with ProgressColour and VolumeProgress kept alongside. Once a volume send
 * starts, VMU notifications are ignored until SendSVNFinalCommand runs.
 */
using System;
using MvvmHelpers;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ControlBLE.Models
{
    public class ControlModel : BaseViewModel
    {
        /// <summary>
        /// These are the three colours ProgressColour switches between: standby, active volume and
        /// mute.
        /// </summary>
        Color ProgressStandby = Color.FromHex("95000000");
        Color ProgressActive = Color.FromHex("7422EA");
        Color ProgressMute = Color.FromHex("EA224D");

        private Base command;
        StringParser stringParser;

        /// <summary>
        /// Schedules ShowMute during repeated-mute VMU handling. Any pending callback is cancelled
        /// by OFF, SRC and the other VMU branches.
        /// </summary>
        private TaskTimer TempDisplayTimeOut;
        /// <summary>
        /// Non-null while a timed volume send is outstanding. SendSVNCommand uses it to reject
        /// overlapping requests, and ActionSVN and SendSVNFinalCommand reset it to null.
        /// </summary>
        private SendTimer SVNTimer;

        /// <summary>
        /// True from the first ActionSVN call until SendSVNFinalCommand. While set,
        /// handelVMU_Notification returns early, so incoming reports do not overwrite the Volume
        /// being set locally.
        /// </summary>
        private bool SendingSVN;

        public ControlModel(Base command)
        {
            this.command = command;
            stringParser = new StringParser();
            SendingSVN = false;
        }

        bool _Standby;
        public bool Standby
        {
            get => _Standby;
            set => SetProperty(ref _Standby, value);
        }

        int _Source;
        public int Source
        {
            get => _Source;
            set => SetProperty(ref _Source, value);
        }

        /// <summary>
        /// Starts as a single space rather than empty; handelOFF_Notification restores the same
        /// value.
        /// </summary>
        string _Legend = " ";
        public string Legend
        {
            get => _Legend;
            set => SetProperty(ref _Legend, value);
        }

        string _Input;
        public string Input
        {
            get => _Input;
            set => SetProperty(ref _Input, value);
        }

        bool _Mute;
        public bool Mute
        {
            get => _Mute;
            set => SetProperty(ref _Mute, value);
        }

        string _Volume;
        public string Volume
        {
            get => _Volume;
            set => SetProperty(ref _Volume, value);
        }

        /// <summary>
        /// A fraction from 0 to 1 for the progress display; SetVolumeProgress does the mapping.
        /// </summary>
        double _VolumeProgress = 1;
        public double VolumeProgress
        {
            get => _VolumeProgress;
            set => SetProperty(ref _VolumeProgress, value);
        }

        Color progressColour = Color.FromHex("95000000");
        public Color ProgressColour
        {
            get => progressColour;
            set => SetProperty(ref progressColour, value);
        }

        public class SourceItemModel
        {
            public string Number { get; set; }
            public string Legend { get; set; }
        }

        /// <summary>
        /// A fixed table of source numbers "0"–"11" and their legends, exposed through SourceList.
        /// Notifications set Source and Legend from the message itself, not from this table.
        /// </summary>
        List<SourceItemModel> sourceList = new List<SourceItemModel>
        {
            new SourceItemModel() {Number = "0", Legend = "CD"},
            new SourceItemModel() {Number = "1", Legend = "Radio"},
            new SourceItemModel() {Number = "2", Legend = "Net"},
            new SourceItemModel() {Number = "3", Legend = "TV"},
            new SourceItemModel() {Number = "4", Legend = "Tape"},
            new SourceItemModel() {Number = "5", Legend = "Sat"},
            new SourceItemModel() {Number = "6", Legend = "Disc"},
            new SourceItemModel() {Number = "7", Legend = "Cable"},
            new SourceItemModel() {Number = "8", Legend = "DVD"},
            new SourceItemModel() {Number = "9", Legend = "PVR"},
            new SourceItemModel() {Number = "10", Legend = "USB"},
            new SourceItemModel() {Number = "11", Legend = "Game"}
        };

        public List<SourceItemModel> SourceList => sourceList;

        /// <summary>
        /// Each of these three methods sends its prefix plus the caller's argument unchanged and
        /// returns whatever SendCommand reports. For example, SelectSourceCommand("3") sends "#SRC
        /// 3".
        /// </summary>
        public async Task<bool> SendMSRCommand(string cmd)
        {
            return await command.SendCommand("#MSR " + cmd);
        }

        public async Task<bool> SelectSourceCommand(string cmd)
        {
            return await command.SendCommand("#SRC " + cmd);
        }

        public async Task<bool> SelectAudioInputCommand(string cmd)
        {
            return await command.SendCommand("#SAI " + cmd);
        }

        /// <summary>
        /// Shows the requested level at once, then allows only one timed send at a time. If
        /// SVNTimer is already set, the call returns false and the value is only displayed.
        /// </summary>
        public async Task<bool> SendSVNCommand(string cmd)
        {
            Volume = cmd;

            if (SVNTimer == null)
            {
                // ActionSVN(cmd) is invoked while this argument is built, so the "#SVN" send
                // begins immediately and SendTimer receives the resulting task.
                SVNTimer = new SendTimer(TimeSpan.FromMilliseconds(200), ActionSVN(cmd));

                return true;
            }
            else
            {
                return false;
            };
        }
        /// <summary>
        /// Guards ActionSVN against overlapping sends and lets SendSVNFinalCommand wait for one in
        /// progress.
        /// </summary>
        bool vol;

        /// <summary>
        /// Sets SendingSVN before anything else, so even a rejected call suppresses VMU handling.
        /// When vol is already true, it returns false without sending.
        /// </summary>
        public async Task<bool> ActionSVN(string cmd)
        {
            SendingSVN = true;

            if (vol)
            {
                return false;
            }
            else
            {
                vol = true;
                await command.SendCommand("#SVN " + cmd);
                vol = false;
                // Clearing the timer reopens SendSVNCommand to the next level once this send has
                // completed.
                SVNTimer = null;
                return true;
            }
        }

        /// <summary>
        /// Polls every 25 ms until any ActionSVN send has finished, so the final level goes out
        /// last. It then clears SendingSVN and SVNTimer so that VMU notifications apply again.
        /// </summary>
        public async Task<bool> SendSVNFinalCommand(string cmd)
        {
            while (vol)
            {
                await Task.Delay(25);
            }

            await command.SendCommand("#SVN " + cmd);

            SendingSVN = false;

            SVNTimer = null;
            return true;
        }

        public async Task Query_ProductStatus()
        {
            var response = await command.GetQuery("?PGS");

            if (response is null)
                return;

            var parameterList = stringParser.SmartSplit(response);

            if (parameterList.Length == 0)
                return;

            // Fields 0–5 are standby flag, source, legend, input code, mute flag and level. For
            // example, 0 3 "TV" BT 0 45 gives Standby false, Source 3, Legend TV, Input Bluetooth,
            // Volume "45", VolumeProgress 0.45 and the active colour.
            Standby = parameterList[0] == "1";
            Source = Convert.ToInt16(parameterList[1]);
            Legend = parameterList[2];
            Input = InputToString(parameterList[3]);
            Mute = parameterList[4] == "1";

            // Standby shows "." and mute shows "Mute " with a trailing space, which the StartsWith
            // check in handelVMU_Notification still treats as the muted display.
            if (Standby)
            {
                Volume = ".";
                ProgressColour = ProgressStandby;
            }
            else
            {
                if (Mute)
                {
                    Volume = "Mute ";
                    ProgressColour = ProgressMute;
                }
                else
                {
                    Volume = parameterList[5];
                    ProgressColour = ProgressActive;
                }
            }

            // The bar follows field 5 in every case, so it keeps the stored level while the text
            // shows "." or "Mute ".
            VolumeProgress = SetVolumeProgress(parameterList[5]);

        }

        /// <summary>
        /// Holds the last converted input name; only InputToString writes it.
        /// </summary>
        string inputString;

        /// <summary>
        /// Maps two-letter input codes to display names; any other code is returned unchanged.
        /// </summary>
        string InputToString(string value)
        {
            switch (value)
            {
                case "NW": inputString = "Network"; break;
                case "BT": inputString = "Bluetooth"; break;
                case "SL": inputString = "SpeakerLink"; break;
                case "OT": inputString = "Other"; break;
                case "LV": inputString = "Last Valid"; break;
                default: inputString = value; break;
            }

            return inputString;
        }

        /// <summary>
        /// Applies a standby message without parsing it. It cancels any pending ShowMute, then
        /// resets legend, mute, volume text and colour; Source, Input and VolumeProgress keep their
        /// last values.
        /// </summary>
        public void handelOFF_Notification()
        {
            if (TempDisplayTimeOut != null)
            {
                TempDisplayTimeOut.Stop();
            }
            Standby = true;
            Legend = " ";
            Mute = false;
            Volume = ".";
            ProgressColour = ProgressStandby;
        }

        /// <summary>
        /// Applies a pushed report of the form "&lt;mute flag&gt; &lt;level&gt;". The whole report
        /// is skipped while SendingSVN is set.
        /// </summary>
        public void handelVMU_Notification(string response)
        {
            if (SendingSVN)
                return;

            var parameterList = stringParser.SmartSplit(response);

            if (parameterList.Length == 0)
                return;

            // In standby only the progress value changes; Mute and the "." text stay as they are.
            if (!Standby)
            {
                Mute = parameterList[0] == "1";

                // Handles a report that is still muted while Volume already shows a mute text: the
                // text is normalised to "Mute", and either the 3-second TaskTimer is created with
                // ShowMute as its callback or the existing one is restarted. The null-conditional
                // covers a Volume that was never set.
                if ((Volume?.StartsWith("Mute", StringComparison.Ordinal) ?? false) & Mute)
                {
                    Volume = "Mute";

                    if (TempDisplayTimeOut == null)
                    {
                        TempDisplayTimeOut = new TaskTimer(TimeSpan.FromSeconds(3), ShowMute);
                    }
                    else
                    {
                        TempDisplayTimeOut.Restart();
                    }

                }
                else
                {
                    // Newly muted: cancel any pending ShowMute and switch text and colour to mute.
                    // Otherwise the report is unmuted, so the numeric level and active colour are
                    // shown.
                    if (Mute & (Volume != "Mute"))
                    {
                        if (TempDisplayTimeOut != null)
                        {
                            TempDisplayTimeOut.Stop();
                        }
                        Volume = "Mute";
                        ProgressColour = ProgressMute;
                    }
                    else
                    {
                        if (TempDisplayTimeOut != null)
                        {
                            TempDisplayTimeOut.Stop();
                        }

                        Volume = parameterList[1];
                        ProgressColour = ProgressActive;
                    }
                }
            }

            // Runs even in standby, so the bar tracks the reported level; for example, "1 30"
            // gives 0.3.
            VolumeProgress = SetVolumeProgress(parameterList[1]);
        }

        /// <summary>
        /// Timer callback for the repeat-mute case; it only resets the text.
        /// </summary>
        void ShowMute()
        {
            Volume = "Mute";
        }

        /// <summary>
        /// A source change clears Standby and fills source, legend, input, mute and volume from
        /// "&lt;source&gt; &lt;legend&gt; &lt;input&gt; &lt;mute&gt; &lt;volume&gt;". Any pending
        /// ShowMute is cancelled first, even if the message then parses empty. Volume gets the
        /// numeric level and the colour is set to active even when the mute flag is 1.
        /// </summary>
        public void handelSRC_Notification(string response)
        {
            if (TempDisplayTimeOut != null)
            {
                TempDisplayTimeOut.Stop();
            }

            var parameterList = stringParser.SmartSplit(response);

            if (parameterList.Length == 0)
                return;

            Standby = false;
            Source = Convert.ToInt16(parameterList[0]);
            Legend = parameterList[1];
            Input = InputToString(parameterList[2]);
            Mute = (parameterList[3] == "1");
            Volume = parameterList[4];

            VolumeProgress = SetVolumeProgress(Volume);

            ProgressColour = ProgressActive;
        }

        double SetVolumeProgress(string volume)
        {
            double vol;
            if (volume == "99")
            {
                vol = 1.0;
            }
            else
            {
                vol = (Convert.ToDouble(volume) / 100.0);
            }
            return vol;
        }
    }
}
