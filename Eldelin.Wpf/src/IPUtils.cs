/*
 * Checks and normalizes address strings with IPAddress.Parse, turning any parse exception into a
 * false result or the unchanged input.
 */
using System.Net;
using System.Windows.Controls;

namespace Eldelin {
    public class IPUtils
    {
        public bool is_valid_ip_range(string ip, string netmask, string dns, string gw) {
            try {
                IPAddress ipdns = IPAddress.Parse(dns);
                IPAddress ipaddr = IPAddress.Parse(ip);
                IPAddress ipmask = IPAddress.Parse(netmask);
                IPAddress ipgw = IPAddress.Parse(gw);

                if (ipaddr.ToString() == "0.0.0.0" || ipaddr.ToString() == "255.255.255.255" ||
                    ipdns.ToString() == "0.0.0.0" || ipdns.ToString() == "255.255.255.255" ||
                    ipmask.ToString() == "0.0.0.0" || ipmask.ToString() == "255.255.255.255" ||
                    ipgw.ToString() == "0.0.0.0" || ipgw.ToString() == "255.255.255.255")
                    return false;
            }
            catch {
                return false;
            }

            return true;
        }

        public bool is_valid_ip_information(string ip, string netmask, string gw) {
            try {
                IPAddress ipaddr = IPAddress.Parse(ip);
                IPAddress ipmask = IPAddress.Parse(netmask);
                IPAddress ipgw = IPAddress.Parse(gw);

                // Only parse failures are decided here. The check itself is passed on to
                // Utils.IsValidIPInfo.
                return Utils.IsValidIPInfo(ipaddr, ipmask, ipgw);

            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Returns the canonical text of the parsed address on success. When the input does not
        /// parse it is returned unchanged, so "abc" comes back as "abc".
        /// </summary>
        public string parse_ip_address(string sAddress) {
            string result = sAddress;
            try {
                result = IPAddress.Parse(sAddress).ToString();
            }
            catch {}
            return result;
        }

    }
}
