/*
 * Holds one device's configuration as bindable pairs: a string key property beside a typed value
 * property, which is a bool, string or int. Each public pair setter stores into a private backing
 * member and then raises a change notification through the MvvmHelpers base, so bound views
 * refresh. That notification fires even when the new value equals the old one. The constructor
 * sets nothing, so keys start null, bools false and ints zero until a caller fills them.
 */
using MvvmHelpers;

namespace Valbedor.Models
{
    /// <summary>
    /// Derives from the MvvmHelpers BaseViewModel, which supplies the OnPropertyChanged used by
    /// every setter below.
    /// </summary>
    public class ConfigItems : BaseViewModel
    {
        /// <summary>
        /// Each backing member in this class is a private auto-property rather than a plain field.
        /// Only the public wrapper below it raises notifications, so all writes meant to update a
        /// view must go through the wrapper.
        /// </summary>
        private string dhcp_Key { get; set; }
        /// <summary>
        /// Holds the key naming the DHCP setting. Nothing in this class fills any key, so each key
        /// stays null until a caller assigns it.
        /// </summary>
        public string DHCP_Key
        {
            get
            {
                return dhcp_Key;
            }
            set
            {
                dhcp_Key = value;
                // nameof ties the announced name to the property, so renaming the property keeps
                // binding updates working without editing a string.
                OnPropertyChanged(nameof(DHCP_Key));
            }
        }

        /// <summary>
        /// The DHCP value is the first of the switch-style settings kept as bool. An unset item
        /// reads false, so a bound toggle shows it as off.
        /// </summary>
        private bool dhcp_Value { get; set; }
        public bool DHCP_Value
        {
            get
            {
                return dhcp_Value;
            }
            set
            {
                // The value is written first and announced second, so a listener reacting to the
                // notification already reads the new value.
                dhcp_Value = value;
                OnPropertyChanged(nameof(DHCP_Value));
            }
        }

        /// <summary>
        /// The IP key and value are separate properties, so setting one neither changes nor
        /// announces the other.
        /// </summary>
        private string ip_Key { get; set; }
        public string IP_Key
        {
            get
            {
                return ip_Key;
            }
            set
            {
                ip_Key = value;
                OnPropertyChanged(nameof(IP_Key));
            }
        }

        /// <summary>
        /// Address text is stored exactly as given, with no format check. An empty string, null or
        /// a malformed address is kept and announced just like a valid one.
        /// </summary>
        private string ip_Value { get; set; }
        public string IP_Value
        {
            get
            {
                return ip_Value;
            }
            set
            {
                ip_Value = value;
                OnPropertyChanged(nameof(IP_Value));
            }
        }

        /// <summary>
        /// Netmask, DNS and gateway follow the same text pattern as IP_Value, so each of the four
        /// network fields can be set or left empty on its own.
        /// </summary>
        private string netmask_Key { get; set; }
        public string Netmask_Key
        {
            get
            {
                return netmask_Key;
            }
            set
            {
                netmask_Key = value;
                OnPropertyChanged(nameof(Netmask_Key));
            }
        }

        private string netmask_Value { get; set; }
        public string Netmask_Value
        {
            get
            {
                return netmask_Value;
            }
            set
            {
                netmask_Value = value;
                OnPropertyChanged(nameof(Netmask_Value));
            }
        }

        /// <summary>
        /// The DNS value holds a single string. Splitting one string into several servers, if it
        /// carries more than one, is left to whoever reads it.
        /// </summary>
        private string dns_Key { get; set; }
        public string DNS_Key
        {
            get
            {
                return dns_Key;
            }
            set
            {
                dns_Key = value;
                OnPropertyChanged(nameof(DNS_Key));
            }
        }

        private string dns_Value { get; set; }
        public string DNS_Value
        {
            get
            {
                return dns_Value;
            }
            set
            {
                dns_Value = value;
                OnPropertyChanged(nameof(DNS_Value));
            }
        }

        private string gateway_Key { get; set; }

        /// <summary>
        /// The gateway pair behaves like the other text pairs. Its key and value are independent,
        /// and neither is checked against the IP or netmask values.
        /// </summary>
        public string Gateway_Key
        {
            get
            {
                return gateway_Key;
            }
            set
            {
                gateway_Key = value;
                OnPropertyChanged(nameof(Gateway_Key));
            }
        }
        private string gateway_Value { get; set; }

        public string Gateway_Value
        {
            get
            {
                return gateway_Value;
            }
            set
            {
                gateway_Value = value;
                OnPropertyChanged(nameof(Gateway_Value));
            }
        }

        /// <summary>
        /// The key for the EnableDTS switch. Like every key here, it is plain text that this class
        /// never compares or validates.
        /// </summary>
        private string enableDTS_Key { get; set; }
        public string EnableDTS_Key
        {
            get
            {
                return enableDTS_Key;
            }
            set
            {
                enableDTS_Key = value;
                OnPropertyChanged(nameof(EnableDTS_Key));
            }
        }

        /// <summary>
        /// The EnableDTS value is a bool, so only on or off can be held. There is no third state
        /// for an unknown or not-yet-read setting, because that reads false.
        /// </summary>
        private bool enableDTS_Value { get; set; }
        public bool EnableDTS_Value
        {
            get
            {
                return enableDTS_Value;
            }
            set
            {
                enableDTS_Value = value;
                OnPropertyChanged(nameof(EnableDTS_Value));
            }
        }

        private string enableDirect_Key { get; set; }
        public string EnableDirect_Key
        {
            get
            {
                return enableDirect_Key;
            }
            set
            {
                enableDirect_Key = value;
                OnPropertyChanged(nameof(EnableDirect_Key));
            }
        }

        private bool enableDirect_Value { get; set; }
        /// <summary>
        /// The EnableDirect value is a plain bool flag that notifies on every set, including a set
        /// to the value it already holds.
        /// </summary>
        public bool EnableDirect_Value
        {
            get
            {
                return enableDirect_Value;
            }
            set
            {
                enableDirect_Value = value;
                OnPropertyChanged(nameof(EnableDirect_Value));
            }
        }

        private string fixedAnalogueVolume_Key { get; set; }

        /// <summary>
        /// FixedAnalogueVolume and FixedVolume are two independent flags. Nothing here links them,
        /// so both can be true at the same time.
        /// </summary>
        public string FixedAnalogueVolume_Key
        {
            get
            {
                return fixedAnalogueVolume_Key;
            }
            set
            {
                fixedAnalogueVolume_Key = value;
                OnPropertyChanged(nameof(FixedAnalogueVolume_Key));
            }
        }

        private bool fixedAnalogueVolume_Value { get; set; }

        public bool FixedAnalogueVolume_Value
        {
            get
            {
                return fixedAnalogueVolume_Value;
            }
            set
            {
                fixedAnalogueVolume_Value = value;
                OnPropertyChanged(nameof(FixedAnalogueVolume_Value));
            }
        }

        private string fixedVolume_Key { get; set; }
        public string FixedVolume_Key
        {
            get
            {
                return fixedVolume_Key;
            }
            set
            {
                fixedVolume_Key = value;
                OnPropertyChanged(nameof(FixedVolume_Key));
            }
        }

        private bool fixedVolume_Value { get; set; }
        public bool FixedVolume_Value
        {
            get
            {
                return fixedVolume_Value;
            }
            set
            {
                fixedVolume_Value = value;
                OnPropertyChanged(nameof(FixedVolume_Value));
            }
        }

        private string force1x_Key { get; set; }
        /// <summary>
        /// The Force1x key is kept as text like the other keys. Its value below is a bool flag.
        /// </summary>
        public string Force1x_Key
        {
            get
            {
                return force1x_Key;
            }
            set
            {
                force1x_Key = value;
                OnPropertyChanged(nameof(Force1x_Key));
            }
        }

        private bool force1x_Value { get; set; }
        public bool Force1x_Value
        {
            get
            {
                return force1x_Value;
            }
            set
            {
                force1x_Value = value;
                OnPropertyChanged(nameof(Force1x_Value));
            }
        }

        private string valbedorIntegration_Key { get; set; }
        /// <summary>
        /// The ValbedorIntegration pair follows the same key-plus-bool pattern, with no link to any
        /// other setting in this class.
        /// </summary>
        public string ValbedorIntegration_Key
        {
            get
            {
                return valbedorIntegration_Key;
            }
            set
            {
                valbedorIntegration_Key = value;
                OnPropertyChanged(nameof(ValbedorIntegration_Key));
            }
        }

        private bool valbedorIntegration_Value { get; set; }
        public bool ValbedorIntegration_Value
        {
            get
            {
                return valbedorIntegration_Value;
            }
            set
            {
                valbedorIntegration_Value = value;
                OnPropertyChanged(nameof(ValbedorIntegration_Value));
            }
        }

        private string systemAddress_Key { get; set; }
        public string SystemAddress_Key
        {
            get
            {
                return systemAddress_Key;
            }
            set
            {
                systemAddress_Key = value;
                OnPropertyChanged(nameof(SystemAddress_Key));
            }
        }

        /// <summary>
        /// Address numbers are plain ints with no range check. Zero is the unset default, so a real
        /// address of zero can't be told apart from an unfilled one here.
        /// </summary>
        private int systemAddress_Value { get; set; }
        public int SystemAddress_Value
        {
            get
            {
                return systemAddress_Value;
            }
            set
            {
                systemAddress_Value = value;
                OnPropertyChanged(nameof(SystemAddress_Value));
            }
        }

        private string productAddress_Key { get; set; }
        public string ProductAddress_Key
        {
            get
            {
                return productAddress_Key;
            }
            set
            {
                productAddress_Key = value;
                OnPropertyChanged(nameof(ProductAddress_Key));
            }
        }

        private int productAddress_Value { get; set; }
        /// <summary>
        /// The product address is independent of the system address. The two may hold the same
        /// number, and nothing here rejects that.
        /// </summary>
        public int ProductAddress_Value
        {
            get
            {
                return productAddress_Value;
            }
            set
            {
                productAddress_Value = value;
                OnPropertyChanged(nameof(ProductAddress_Value));
            }
        }

        private string sourceNum_Key { get; set; }
        public string SourceNum_Key
        {
            get
            {
                return sourceNum_Key;
            }
            set
            {
                sourceNum_Key = value;
                OnPropertyChanged(nameof(SourceNum_Key));
            }
        }

        private int sourceNum_Value { get; set; }
        /// <summary>
        /// SourceNum is an int like the two addresses, so a value such as 3 is stored as given, and
        /// negative numbers are accepted too.
        /// </summary>
        public int SourceNum_Value
        {
            get
            {
                return sourceNum_Value;
            }
            set
            {
                sourceNum_Value = value;
                OnPropertyChanged(nameof(SourceNum_Value));
            }
        }

        private string runBroker_Key { get; set; }
        public string RunBroker_Key
        {
            get
            {
                return runBroker_Key;
            }
            set
            {
                runBroker_Key = value;
                OnPropertyChanged(nameof(RunBroker_Key));
            }
        }

        private bool runBroker_Value { get; set; }
        /// <summary>
        /// RunBroker, Diskless and RunNas are three more bool flags, each starting false and each
        /// announced separately when set.
        /// </summary>
        public bool RunBroker_Value
        {
            get
            {
                return runBroker_Value;
            }
            set
            {
                runBroker_Value = value;
                OnPropertyChanged(nameof(RunBroker_Value));
            }
        }

        private string diskless_Key { get; set; }
        public string Diskless_Key
        {
            get
            {
                return diskless_Key;
            }
            set
            {
                diskless_Key = value;
                OnPropertyChanged(nameof(Diskless_Key));
            }
        }

        private bool diskless_Value { get; set; }
        public bool Diskless_Value
        {
            get
            {
                return diskless_Value;
            }
            set
            {
                diskless_Value = value;
                OnPropertyChanged(nameof(Diskless_Value));
            }
        }

        private string runNas_Key { get; set; }
        public string RunNas_Key
        {
            get
            {
                return runNas_Key;
            }
            set
            {
                runNas_Key = value;
                OnPropertyChanged(nameof(RunNas_Key));
            }
        }

        private bool runNas_Value { get; set; }
        public bool RunNas_Value
        {
            get
            {
                return runNas_Value;
            }
            set
            {
                runNas_Value = value;
                OnPropertyChanged(nameof(RunNas_Value));
            }
        }

        /// <summary>
        /// The generic Key and Value skip the notify pattern. A binding to them shows the value
        /// held at bind time, and later sets do not refresh the view.
        /// </summary>
        public string Key { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// Leaves every member at its type default. Callers must fill in keys and values after
        /// construction.
        /// </summary>
        public ConfigItems()
        {

        }
    }
}
