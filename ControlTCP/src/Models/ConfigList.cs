/*
 * Holds network and audio configuration entries as bindable key/value pairs: one label string and
 * one value per setting. Each public pair wraps a private auto-property and raises PropertyChanged
 * with its own name on every set, so bound views refresh. The DHCP, fixed analogue volume and
 * force-1x values are booleans, while the address settings are strings. The trailing Key and Value
 * pair raises no notification.
 */
using Xamarin.Forms;

using MvvmHelpers;

namespace ControlTCP.Models
{
    public class ConfigList : BaseViewModel
    {
        /// <summary>
        /// Network settings
        /// </summary>

        string dhcp_Key { get; set; }
        bool dhcp_Value { get; set; }
        string ip_Key { get; set; }
        string ip_Value { get; set; }
        string netmask_Key { get; set; }
        string netmask_Value { get; set; }
        string dns_Key { get; set; }
        string dns_Value { get; set; }
        string gateway_Key { get; set; }
        string gateway_Value { get; set; }

        /// <summary>
        /// Each setter raises the change event without comparing values, so assigning the value a
        /// property already holds still triggers a view refresh.
        /// </summary>
        public string DHCP_Key { get { return dhcp_Key; } set { dhcp_Key = value; OnPropertyChanged("DHCP_Key"); } }
        public bool DHCP_Value { get { return dhcp_Value; } set { dhcp_Value = value; OnPropertyChanged("DHCP_Value"); } }
        public string IP_Key { get { return ip_Key; } set { ip_Key = value; OnPropertyChanged("IP_Key"); } }
        public string IP_Value { get { return ip_Value; } set { ip_Value = value; OnPropertyChanged("IP_Value"); } }
        public string Netmask_Key { get { return netmask_Key; } set { netmask_Key = value; OnPropertyChanged("Netmask_Key"); } }
        public string Netmask_Value { get { return netmask_Value; } set { netmask_Value = value; OnPropertyChanged("Netmask_Value"); } }
        public string DNS_Key { get { return dns_Key; } set { dns_Key = value; OnPropertyChanged("DNS_Key"); } }
        public string DNS_Value { get { return dns_Value; } set { dns_Value = value; OnPropertyChanged("DNS_Value"); } }
        public string Gateway_Key { get { return gateway_Key; } set { gateway_Key = value; OnPropertyChanged("Gateway_Key"); } }
        public string Gateway_Value { get { return gateway_Value; } set { gateway_Value = value; OnPropertyChanged("Gateway_Value"); } }

        string fixedAnalogueVolume_Key { get; set; }
        bool fixedAnalogueVolume_Value { get; set; }
        string force1x_Key { get; set; }
        bool force1x_Value { get; set; }

        public string FixedAnalogueVolume_Key { get { return fixedAnalogueVolume_Key; } set { fixedAnalogueVolume_Key = value; OnPropertyChanged("FixedAnalogueVolume_Key"); } }
        public bool FixedAnalogueVolume_Value { get { return fixedAnalogueVolume_Value; } set { fixedAnalogueVolume_Value = value; OnPropertyChanged("FixedAnalogueVolume_Value"); } }
        public string Force1x_Key { get { return force1x_Key; } set { force1x_Key = value; OnPropertyChanged("Force1x_Key"); } }
        public bool Force1x_Value { get { return force1x_Value; } set { force1x_Value = value; OnPropertyChanged("Force1x_Value"); } }
        /// <summary>
        /// Unlike the pairs above, Key and Value are plain auto-properties, so changing them after
        /// binding does not notify the view.
        /// </summary>
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
