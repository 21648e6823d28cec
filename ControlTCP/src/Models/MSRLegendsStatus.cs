/*
 * Parses a device's source-legend reply into a bindable model and broadcasts the result.
 * Query_SourceList sends the ?GSL query through a Base client, records the peer's IP address and
 * hands the reply to GSL_Response. GSL_Response resets SourceList, writes each reported channel's
 * legend and enabled flag into the matching MSR_SRC properties, and adds enabled channels to
 * SourceList with a fixed command code. Once parsing finishes, the model is published through a
 * static event shared by every MSRLegendsStatus instance. SLC_Response starts the same query
 * without awaiting it.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;

using MvvmHelpers;

namespace ControlTCP.Models
{
    #region Source
    /// <summary>
    /// Bindable legend/command pair; each setter raises PropertyChanged with its property name. The
    /// parsing code below fills SourceList with SourceItem objects, not with this type.
    /// </summary>
    public class SourceModel : BaseViewModel
    {
        string _Legend;
        string _Command;

        public string Legend { get { return _Legend; } set { _Legend = value; OnPropertyChanged("Legend"); } }
        public string Command { get { return _Command; } set { _Command = value; OnPropertyChanged("Command"); } }

        public SourceModel() { }
    }

    /// <summary>
    /// State for twelve source channels numbered 0 to 11, with a legend string and an enabled flag
    /// per channel, plus the controller address and the list of enabled sources.
    /// </summary>
    public class MSRLegendsModel : BaseViewModel
    {
        string _controlIP;
        string _msrSRC0;
        string _msrSRC1;
        string _msrSRC2;
        string _msrSRC3;
        string _msrSRC4;
        string _msrSRC5;
        string _msrSRC6;
        string _msrSRC7;
        string _msrSRC8;
        string _msrSRC9;
        string _msrSRC10;
        string _msrSRC11;
        bool _msrSRC0_IsEnabled;
        bool _msrSRC1_IsEnabled;
        bool _msrSRC2_IsEnabled;
        bool _msrSRC3_IsEnabled;
        bool _msrSRC4_IsEnabled;
        bool _msrSRC5_IsEnabled;
        bool _msrSRC6_IsEnabled;
        bool _msrSRC7_IsEnabled;
        bool _msrSRC8_IsEnabled;
        bool _msrSRC9_IsEnabled;
        bool _msrSRC10_IsEnabled;
        bool _msrSRC11_IsEnabled;
        /// <summary>
        /// Holds only enabled channels, in the order they appear in the last parsed reply rather
        /// than in channel-number order.
        /// </summary>
        ObservableCollection<SourceItem> _sourceList;

        /// <summary>
        /// These default legends show until a reply overwrites them. The enabled flags start false,
        /// so every channel reads as disabled before the first parse.
        /// </summary>
        public MSRLegendsModel()
        {
            MSR_SRC0 = "CD";
            MSR_SRC1 = "Radio";
            MSR_SRC8 = "DVD";
            MSR_SRC2 = "SLS";
            MSR_SRC6 = "Disc";
            MSR_SRC4 = "Tape";
            MSR_SRC3 = "TV";
            MSR_SRC7 = "Cable";
            MSR_SRC5 = "Sat";
            MSR_SRC9 = "PVR";
            MSR_SRC10 = "USB";
            MSR_SRC11 = "Game";

            // Created here so GSL_Response can call Clear and Add without a null check; replacing
            // it through the setter swaps the collection that views bind to.
            SourceList = new ObservableCollection<SourceItem>();
        }

        public string ControlIP { get { return _controlIP; } set { _controlIP = value; OnPropertyChanged("ControlIP"); } }
        public string MSR_SRC0 { get { return _msrSRC0; } set { _msrSRC0 = value; OnPropertyChanged("MSR_SRC0"); } }
        public string MSR_SRC1 { get { return _msrSRC1; } set { _msrSRC1 = value; OnPropertyChanged("MSR_SRC1"); } }
        public string MSR_SRC2 { get { return _msrSRC2; } set { _msrSRC2 = value; OnPropertyChanged("MSR_SRC2"); } }
        public string MSR_SRC3 { get { return _msrSRC3; } set { _msrSRC3 = value; OnPropertyChanged("MSR_SRC3"); } }
        public string MSR_SRC4 { get { return _msrSRC4; } set { _msrSRC4 = value; OnPropertyChanged("MSR_SRC4"); } }
        public string MSR_SRC5 { get { return _msrSRC5; } set { _msrSRC5 = value; OnPropertyChanged("MSR_SRC5"); } }
        public string MSR_SRC6 { get { return _msrSRC6; } set { _msrSRC6 = value; OnPropertyChanged("MSR_SRC6"); } }
        public string MSR_SRC7 { get { return _msrSRC7; } set { _msrSRC7 = value; OnPropertyChanged("MSR_SRC7"); } }
        public string MSR_SRC8 { get { return _msrSRC8; } set { _msrSRC8 = value; OnPropertyChanged("MSR_SRC8"); } }
        public string MSR_SRC9 { get { return _msrSRC9; } set { _msrSRC9 = value; OnPropertyChanged("MSR_SRC9"); } }
        public string MSR_SRC10 { get { return _msrSRC10; } set { _msrSRC10 = value; OnPropertyChanged("MSR_SRC10"); } }
        public string MSR_SRC11 { get { return _msrSRC11; } set { _msrSRC11 = value; OnPropertyChanged("MSR_SRC11"); } }

        public bool MSR_SRC0_IsEnabled { get { return _msrSRC0_IsEnabled; } set { _msrSRC0_IsEnabled = value; OnPropertyChanged("MSR_SRC0_IsEnabled"); } }
        public bool MSR_SRC1_IsEnabled { get { return _msrSRC1_IsEnabled; } set { _msrSRC1_IsEnabled = value; OnPropertyChanged("MSR_SRC1_IsEnabled"); } }
        public bool MSR_SRC2_IsEnabled { get { return _msrSRC2_IsEnabled; } set { _msrSRC2_IsEnabled = value; OnPropertyChanged("MSR_SRC2_IsEnabled"); } }
        public bool MSR_SRC3_IsEnabled { get { return _msrSRC3_IsEnabled; } set { _msrSRC3_IsEnabled = value; OnPropertyChanged("MSR_SRC3_IsEnabled"); } }
        public bool MSR_SRC4_IsEnabled { get { return _msrSRC4_IsEnabled; } set { _msrSRC4_IsEnabled = value; OnPropertyChanged("MSR_SRC4_IsEnabled"); } }
        public bool MSR_SRC5_IsEnabled { get { return _msrSRC5_IsEnabled; } set { _msrSRC5_IsEnabled = value; OnPropertyChanged("MSR_SRC5_IsEnabled"); } }
        public bool MSR_SRC6_IsEnabled { get { return _msrSRC6_IsEnabled; } set { _msrSRC6_IsEnabled = value; OnPropertyChanged("MSR_SRC6_IsEnabled"); } }
        public bool MSR_SRC7_IsEnabled { get { return _msrSRC7_IsEnabled; } set { _msrSRC7_IsEnabled = value; OnPropertyChanged("MSR_SRC7_IsEnabled"); } }
        public bool MSR_SRC8_IsEnabled { get { return _msrSRC8_IsEnabled; } set { _msrSRC8_IsEnabled = value; OnPropertyChanged("MSR_SRC8_IsEnabled"); } }
        public bool MSR_SRC9_IsEnabled { get { return _msrSRC9_IsEnabled; } set { _msrSRC9_IsEnabled = value; OnPropertyChanged("MSR_SRC9_IsEnabled"); } }
        public bool MSR_SRC10_IsEnabled { get { return _msrSRC10_IsEnabled; } set { _msrSRC10_IsEnabled = value; OnPropertyChanged("MSR_SRC10_IsEnabled"); } }
        public bool MSR_SRC11_IsEnabled { get { return _msrSRC11_IsEnabled; } set { _msrSRC11_IsEnabled = value; OnPropertyChanged("MSR_SRC11_IsEnabled"); } }


        public ObservableCollection<SourceItem> SourceList { get { return _sourceList; } set { _sourceList = value; OnPropertyChanged("SourceList"); } }

    }
    #endregion
    /// <summary>
    /// Wraps one MSRLegendsModel and updates it in place, so bound views see property-level changes
    /// rather than a new object.
    /// </summary>
    public class MSRLegendsStatus : BaseViewModel
    {
        MSRLegendsModel _MSRLegendsModel;

        /// <summary>
        /// The event is static, so subscribers hear updates from every MSRLegendsStatus instance.
        /// The model is passed as both sender and argument, and with no subscribers the
        /// null-conditional invoke does nothing.
        /// </summary>
        public static event EventHandler<MSRLegendsModel> ReceivedEvent;
        public static void ReceivedMessageEvent(MSRLegendsModel value)
        {
            ReceivedEvent?.Invoke(value, value);
        }

        public MSRLegendsModel MSRLegendsModel { get { return _MSRLegendsModel; } set { _MSRLegendsModel = value; OnPropertyChanged("MSRLegendsModel"); } }

        public MSRLegendsStatus() { this.MSRLegendsModel = new MSRLegendsModel(); }

        /// <summary>
        /// Sets only the address; unlike the query path, it raises no update event.
        /// </summary>
        public void ControlIP(string controlIP)
        {
            this.MSRLegendsModel.ControlIP = controlIP;
        }

        /// <summary>
        /// Publishes the current model through the static event. GSL_Response calls it once per
        /// parsed reply, after all channels are written.
        /// </summary>
        private void RaiseUpdate()
        {
            ReceivedMessageEvent(this.MSRLegendsModel);
        }

        /// <summary>
        /// Expects repeated Source:"n" Legend:"text" Enabled:"..." groups. For example, Source:"3"
        /// Legend:"TV" Enabled:"Yes" sets MSR_SRC3 to "TV", sets MSR_SRC3_IsEnabled true and
        /// appends a SourceItem with Legend "TV" and Command "TV". The same group with Enabled:"No"
        /// updates the legend and the flag but adds nothing to SourceList.
        /// </summary>
        public void GSL_Response(string msg)
        {
            // Cleared first so each reply rebuilds the list from scratch. Channels missing from
            // the reply keep their previous legend and flag but drop out of SourceList.
            this.MSRLegendsModel.SourceList.Clear();

            // The non-greedy groups let one match cover a single Source/Legend/Enabled group,
            // ending at the closing quote of the Enabled value, so a reply with several groups
            // yields several matches.
            var pattern = @"Source:(.*?)Legend:(.*?)Enabled:\""(.*?)\""";
            MatchCollection result = Regex.Matches(msg, pattern);
            foreach (Match m in result)
            {
                // Each field is re-extracted from the matched text as the characters after its
                // opening quote, up to the next quote. If a field has no opening quote, the match
                // fails and its group value is an empty string.
                Match ch = Regex.Match(m.Value, "Source:\"([^\"]*)");
                Match name = Regex.Match(m.Value, "Legend:\"([^\"]*)");
                Match enabled = Regex.Match(m.Value, "Enabled:\"([^\"]*)");

                var channel = ch.Groups[1].Value;
                var value = name.Groups[1].Value;
                var _enabled = enabled.Groups[1].Value;

                // The channel text must be exactly "0" to "11". Anything else, such as an empty
                // value or "03", falls to default and changes nothing.
                switch (channel)
                {
                    case "0":
                        // Only the exact, case-sensitive text "Yes" enables a channel; "yes", "No"
                        // or an empty string take the disabled branch.
                        if (_enabled == "Yes")
                        {
                            this.MSRLegendsModel.MSR_SRC0 = value;
                            this.MSRLegendsModel.MSR_SRC0_IsEnabled = true;
                            // The legend comes from the reply, while the command code attached to
                            // the item is fixed per channel index.
                            this.MSRLegendsModel.SourceList.Add(new SourceItem { Legend = value, Command = "CD" });
                        }
                        else
                        {
                            // A disabled channel still gets its legend written; only the flag and
                            // the missing list entry differ from the enabled branch.
                            this.MSRLegendsModel.MSR_SRC0 = value;
                            this.MSRLegendsModel.MSR_SRC0_IsEnabled = false;
                        }
                        break;
                    case "1":
                        if (_enabled == "Yes")
                        {
                            this.MSRLegendsModel.MSR_SRC1 = value;
                            this.MSRLegendsModel.MSR_SRC1_IsEnabled = true;
                            this.MSRLegendsModel.SourceList.Add(new SourceItem { Legend = value, Command = "RD" });
                        }
                        else
                        {
                            this.MSRLegendsModel.MSR_SRC1 = value;
                            this.MSRLegendsModel.MSR_SRC1_IsEnabled = false;
                        }
                        break;
                    case "2":
                        if (_enabled == "Yes")
                        {
                            this.MSRLegendsModel.MSR_SRC2 = value;
                            this.MSRLegendsModel.MSR_SRC2_IsEnabled = true;
                            this.MSRLegendsModel.SourceList.Add(new SourceItem { Legend = value, Command = "AX" });
                        }
                        else
                        {
                            this.MSRLegendsModel.MSR_SRC2 = value;
                            this.MSRLegendsModel.MSR_SRC2_IsEnabled = false;
                        }
                        break;
                    case "3":
                        if (_enabled == "Yes")
                        {
                            this.MSRLegendsModel.MSR_SRC3 = value;
                            this.MSRLegendsModel.MSR_SRC3_IsEnabled = true;
                            this.MSRLegendsModel.SourceList.Add(new SourceItem { Legend = value, Command = "TV" });
                        }
                        else
                        {
                            this.MSRLegendsModel.MSR_SRC3 = value;
                            this.MSRLegendsModel.MSR_SRC3_IsEnabled = false;
                        }
                        break;
                    case "4":
                        if (_enabled == "Yes")
                        {
                            this.MSRLegendsModel.MSR_SRC4 = value;
                            this.MSRLegendsModel.MSR_SRC4_IsEnabled = true;
                            this.MSRLegendsModel.SourceList.Add(new SourceItem { Legend = value, Command = "TA" });
                        }
                        else
                        {
                            this.MSRLegendsModel.MSR_SRC4 = value;
                            this.MSRLegendsModel.MSR_SRC4_IsEnabled = false;
                        }
                        break;
                    case "5":
                        if (_enabled == "Yes")
                        {
                            this.MSRLegendsModel.MSR_SRC5 = value;
                            this.MSRLegendsModel.MSR_SRC5_IsEnabled = true;
                            this.MSRLegendsModel.SourceList.Add(new SourceItem { Legend = value, Command = "SA" });
                        }
                        else
                        {
                            this.MSRLegendsModel.MSR_SRC5 = value;
                            this.MSRLegendsModel.MSR_SRC5_IsEnabled = false;
                        }
                        break;
                    case "6":
                        if (_enabled == "Yes")
                        {
                            this.MSRLegendsModel.MSR_SRC6 = value;
                            this.MSRLegendsModel.MSR_SRC6_IsEnabled = true;
                            this.MSRLegendsModel.SourceList.Add(new SourceItem { Legend = value, Command = "DC" });
                        }
                        else
                        {
                            this.MSRLegendsModel.MSR_SRC6 = value;
                            this.MSRLegendsModel.MSR_SRC6_IsEnabled = false;
                        }
                        break;
                    case "7":
                        if (_enabled == "Yes")
                        {
                            this.MSRLegendsModel.MSR_SRC7 = value;
                            this.MSRLegendsModel.MSR_SRC7_IsEnabled = true;
                            this.MSRLegendsModel.SourceList.Add(new SourceItem { Legend = value, Command = "CB" });
                        }
                        else
                        {
                            this.MSRLegendsModel.MSR_SRC7 = value;
                            this.MSRLegendsModel.MSR_SRC7_IsEnabled = false;
                        }
                        break;
                    case "8":
                        if (_enabled == "Yes")
                        {
                            this.MSRLegendsModel.MSR_SRC8 = value;
                            this.MSRLegendsModel.MSR_SRC8_IsEnabled = true;
                            this.MSRLegendsModel.SourceList.Add(new SourceItem { Legend = value, Command = "DV" });
                        }
                        else
                        {
                            this.MSRLegendsModel.MSR_SRC8 = value;
                            this.MSRLegendsModel.MSR_SRC8_IsEnabled = false;
                        }
                        break;
                    case "9":
                        if (_enabled == "Yes")
                        {
                            this.MSRLegendsModel.MSR_SRC9 = value;
                            this.MSRLegendsModel.MSR_SRC9_IsEnabled = true;
                            this.MSRLegendsModel.SourceList.Add(new SourceItem { Legend = value, Command = "V1" });
                        }
                        else
                        {
                            this.MSRLegendsModel.MSR_SRC9 = value;
                            this.MSRLegendsModel.MSR_SRC9_IsEnabled = false;
                        }
                        break;
                    case "10":
                        if (_enabled == "Yes")
                        {
                            this.MSRLegendsModel.MSR_SRC10 = value;
                            this.MSRLegendsModel.MSR_SRC10_IsEnabled = true;
                            this.MSRLegendsModel.SourceList.Add(new SourceItem { Legend = value, Command = "V2" });
                        }
                        else
                        {
                            this.MSRLegendsModel.MSR_SRC10 = value;
                            this.MSRLegendsModel.MSR_SRC10_IsEnabled = false;
                        }
                        break;
                    case "11":
                        if (_enabled == "Yes")
                        {
                            this.MSRLegendsModel.MSR_SRC11 = value;
                            this.MSRLegendsModel.MSR_SRC11_IsEnabled = true;
                            this.MSRLegendsModel.SourceList.Add(new SourceItem { Legend = value, Command = "GA" });
                        }
                        else
                        {
                            this.MSRLegendsModel.MSR_SRC11 = value;
                            this.MSRLegendsModel.MSR_SRC11_IsEnabled = false;
                        }
                        break;
                    // Unknown channels are skipped, but the update event below still fires.
                    default:
                        break;
                }
            };

            // Fires even when the reply held no matches; in that case subscribers see an emptied
            // SourceList.
            RaiseUpdate();
        }

        /// <summary>
        /// Awaits the ?GSL reply. A null or empty reply returns early, leaving the model,
        /// SourceList and ControlIP untouched and raising no event.
        /// </summary>
        public async Task Query_SourceList(Base client)
        {
            string cmd = "?GSL";
            var response = await client.SendQuery_Async(cmd);
            if (string.IsNullOrEmpty(response))
                return;

            var ip = ((System.Net.IPEndPoint)client.tcpClient.Client.RemoteEndPoint).Address.ToString().Replace("::ffff:", "");
            this.MSRLegendsModel.ControlIP = ip;

            // ControlIP is set before parsing, so the event raised at the end of GSL_Response
            // already carries the address.
            GSL_Response(response);
        }

        public void SLC_Response(Base client)
        {
            // The returned Task is not awaited, so this method returns before the reply arrives;
            // the model updates later, when the query completes.
            Query_SourceList(client);
        }
    }
}
