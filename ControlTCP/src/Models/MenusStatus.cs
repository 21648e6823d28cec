/*
 * Keeps the device's menu settings in two bindable forms. MenuList holds every reported menu
 * entry, and a single MenuItem has Value, Show and Raw properties per setting, filled by menu
 * name. Query_MenusStatus sends ?MGB, parses each Menu/Value/Raw/Show group, routes it through
 * UpdateMenuItem and then swaps the whole list on the UI thread. MENUFOCUS_Response applies a
 * single-entry update to both forms. Model writes are posted to the main thread, and the isSending
 * flag stops incoming Raw values from overwriting settings while the client alters them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using System.Text.RegularExpressions;

using MvvmHelpers;

namespace ControlTCP.Models
{
    public class MenusStatus : BaseViewModel
    {
        /// <summary>
        /// bool to indicate if the menu is being altered via the client
        /// </summary>
        public bool isSending;

        /// <summary>
        /// Replaced by a fresh list on every ?MGB reply that passes the empty check.
        /// </summary>
        List<MenuItem> _menus;
        ObservableRangeCollection<MenuItem> _menuList;
        /// <summary>
        /// A range collection, so one ReplaceRange call swaps all entries at once instead of
        /// raising one change per added item.
        /// </summary>
        public ObservableRangeCollection<MenuItem> MenuList { get { return _menuList; } set { _menuList = value; OnPropertyChanged("MenuList"); } }

        MenuItem _MenusModel;
        /// <summary>
        /// A shared object holding a Value/Show/Raw triple per known menu. Only keys listed in
        /// UpdateMenuItem reach it.
        /// </summary>
        public MenuItem MenusModel { get { return _MenusModel; } set { _MenusModel = value; OnPropertyChanged("MenusModel"); } }

        public MenusStatus()
        {
            _menus = new List<MenuItem>();
            MenuList = new ObservableRangeCollection<MenuItem>();

            MenusModel = new MenuItem();

            isSending = false;
        }

        /// <summary>
        /// Handles one pushed entry. For example, Menu:"Bass" Value:"+2dB" Raw:"14" gives matching
        /// MenuList items the new Value and Raw. UpdateMenuItem then sets Bass_Value and sets
        /// Bass_Show true, and sets Bass_Raw to 14 only if isSending is false when the posted
        /// action runs.
        /// </summary>
        public void MENUFOCUS_Response(string msg)
        {
            // Each field is the text after its opening quote, up to the next quote. A message
            // missing any of the three fields is ignored entirely.
            Match key = Regex.Match(msg, @"Menu:\""([^\""]*)");
            Match value = Regex.Match(msg, @"Value:\""([^\""]*)");
            Match raw = Regex.Match(msg, @"Raw:\""([^\""]*)");

            if (key.Success & value.Success & raw.Success)
            {
                var _key = key.Groups[1].Value;
                var _value = value.Groups[1].Value;
                // Convert.ToInt32 throws FormatException for non-numeric or empty Raw text, which
                // leaves both models unchanged.
                var _raw = Convert.ToInt32(raw.Groups[1].Value);

                // Each posted action captures its own item. The loop runs on the calling thread,
                // while the property writes happen later on the main thread.
                foreach (var i in MenuList)
                    if (i.MenuKey == _key)
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            i.MenuValue = _value;
                            i.MenuRaw = _raw;
                        });

                // Show is passed as true because focus messages carry no Show field.
                UpdateMenuItem(_key, _value, _raw, true);
            }
        }

        /// <summary>
        /// Case-sensitive: only "Yes" maps to true, while "yes", "No" and empty text all give
        /// false.
        /// </summary>
        private bool YesNoToBool(string s)
        {
            if (s == "Yes")
                return true;
            else
                return false;
        }

        /// <summary>
        /// Sends the #MRR on action and only awaits its completion; no reply is parsed.
        /// </summary>
        public async Task EnableRawMenus(Base client)
        {
            await client.SendAction_Async("#MRR on");
        }

        /// <summary>
        /// A null or empty reply returns before _menus or MenuList change.
        /// </summary>
        public async Task Query_MenusStatus(Base client)
        {
            string cmd = "?MGB";
            var response = await client.SendQuery_Async(cmd);
            if (string.IsNullOrEmpty(response))
                return;

            // <Definitions>
            // <Menu:"Item-Akey-6" Value:"Right" Raw:"0" Show:"No"/>:
            // <Menu:"Item-Bkey-7" Value:"+12dB" Raw:"24"  Show:"No"/>:
            // <Menu:"Item-Ckey-8" Value:"Bi-Amp" Raw:"4"  Show:"Yes"/>:
            // <Definitions>

            var pattern = @"Menu:(.*?)Value:(.*?)Raw:(.*?)Show:\""(.*?)\""";
            // Items are gathered in a new list and published to MenuList in one step after the
            // loop, so bound views do not see a partly built list.
            var menus = new List<MenuItem>();
            _menus = menus;
            foreach (Match m in Regex.Matches(response, pattern, RegexOptions.Compiled))
            {
                // Each non-greedy group takes the text up to the first following quote. For the
                // reply line Menu:"Item-Bkey-7" Value:"+12dB" Raw:"24" Show:"No", this yields that
                // key, "+12dB", 24 and false; that key matches no case in UpdateMenuItem, so only
                // MenuList holds it.
                Match _menuKeyMatch = Regex.Match(m.Value, @"Menu:\""(.*?)\""",RegexOptions.Compiled);
                Match _valueMatch = Regex.Match(m.Value, @"Value:\""(.*?)\""", RegexOptions.Compiled);
                Match _rawMatch = Regex.Match(m.Value, @"Raw:\""(.*?)\""", RegexOptions.Compiled);
                Match _showMatch = Regex.Match(m.Value, @"Show:\""(.*?)\""", RegexOptions.Compiled);

                var _key = _menuKeyMatch.Groups[1].Value;
                var _value = _valueMatch.Groups[1].Value;
                // A non-numeric Raw in any group throws here and ends the query before MenuList is
                // replaced.
                var _raw = Convert.ToInt32(_rawMatch.Groups[1].Value);
                var _show = _showMatch.Groups[1].Value;

                // add to the list
                menus.Add(new MenuItem { MenuKey = _key, MenuValue = _value, MenuRaw = _raw, MenuShow = YesNoToBool(_show) });

                // update
                UpdateMenuItem(_key, _value, _raw, YesNoToBool(_show));

            }

            // MenuList is bound to views, so its contents are swapped on the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                MenuList.ReplaceRange(menus);
            });
        }

        /// <summary>
        /// Maps display names such as "Sub Mode" to MenusModel properties. Keys are case- and
        /// space-sensitive, and unlisted keys fall to default and are dropped.
        /// </summary>
        private void UpdateMenuItem(string _key, string _value, int _raw, bool _show)
        {
            switch (_key)
            {
                case "Treble":
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MenusModel.Treble_Value = _value;
                        MenusModel.Treble_Show = _show;
                        // isSending is read when the posted action runs, not when it is queued, so
                        // setting it before a send also suppresses Raw updates already waiting on
                        // the main thread. Value and Show update regardless.
                        if (!isSending)
                            MenusModel.Treble_Raw = _raw;
                    });
                    break;
                case "Bass":
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MenusModel.Bass_Value = _value;
                        MenusModel.Bass_Show = _show;
                        if (!isSending)
                            MenusModel.Bass_Raw = _raw;
                    });
                    break;
                case "Balance":
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MenusModel.Balance_Value = _value;
                        MenusModel.Balance_Show = _show;
                        if (!isSending)
                            MenusModel.Balance_Raw = _raw;
                    });
                    break;
                case "Axis":
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MenusModel.Axis_Value = _value;
                        MenusModel.Axis_Show = _show;
                        if (!isSending)
                            MenusModel.Axis_Raw = _raw;
                    });
                    break;
                case "Phase":
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MenusModel.Phase_Value = _value;
                        MenusModel.Phase_Show = _show;
                        if (!isSending)
                            MenusModel.Phase_Raw = _raw;
                    });
                    break;
                case "EBA":
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MenusModel.EBA_Value = _value;
                        MenusModel.EBA_Show = _show;
                        if (!isSending)
                            MenusModel.EBA_Raw = _raw;
                    });
                    break;
                case "Position":
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MenusModel.Position_Value = _value;
                        MenusModel.Position_Show = _show;
                        if (!isSending)
                            MenusModel.Position_Raw = _raw;
                    });
                    break;
                case "EBC":
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MenusModel.EBC_Value = _value;
                        MenusModel.EBC_Show = _show;
                        if (!isSending)
                            MenusModel.EBC_Raw = _raw;
                    });
                    break;
                case "Sub Mode":
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MenusModel.SubMode_Value = _value;
                        MenusModel.SubMode_Show = _show;
                        if (!isSending)
                            MenusModel.SubMode_Raw = _raw;
                    });
                    break;
                case "Sub Filter":
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MenusModel.SubFilter_Value = _value;
                        MenusModel.SubFilter_Show = _show;
                        if (!isSending)
                            MenusModel.SubFilter_Raw = _raw;
                    });
                    break;
                case "Crossover":
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MenusModel.Crossover_Value = _value;
                        MenusModel.Crossover_Show = _show;
                        if (!isSending)
                            MenusModel.Crossover_Raw = _raw;
                    });
                    break;
                case "Loudness":
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MenusModel.Loudness_Value = _value;
                        MenusModel.Loudness_Show = _show;
                        if (!isSending)
                            MenusModel.Loudness_Raw = _raw;
                    });
                    break;
                case "Sub Gain":
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MenusModel.SubGain_Value = _value;
                        MenusModel.SubGain_Show = _show;
                        if (!isSending)
                            MenusModel.SubGain_Raw = _raw;
                    });
                    break;
                case "Sensitivity":
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MenusModel.Sensitivity_Value = _value;
                        MenusModel.Sensitivity_Show = _show;
                        if (!isSending)
                            MenusModel.Sensitivity_Raw = _raw;
                    });
                    break;
                case "Input Gain":
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MenusModel.InputGain_Value = _value;
                        MenusModel.InputGain_Show = _show;
                        if (!isSending)
                            MenusModel.InputGain_Raw = _raw;
                    });
                    break;
                case "Lipsync":
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MenusModel.Lipsync_Value = _value;
                        MenusModel.Lipsync_Show = _show;
                        if (!isSending)
                            MenusModel.Lipsync_Raw = _raw;
                    });
                    break;
                default:
                    break;
            }
        }
    }
}
