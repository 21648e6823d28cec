/*
 * Reads and writes a device's LAN, WAN and Wi-Fi settings through the command object given to the
 * constructor and holds them as bindable properties. The Query methods send a query string, split
 * the reply with StringParser and copy fields by position into the properties. The Set methods
 * build command strings back from the same properties, so a query followed by edits and a Set
 * sends the values back in the order they arrived. The handel methods take reply strings obtained
 * elsewhere and keep only their first field as a state text, while ScanWifi turns the access-point
 * list into AccessPointModel items.
 */
using MvvmHelpers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ControlBLE.Models
{
    public class NetworkModel : BaseViewModel
    {
        string _WPSState;
        public string WPSState { get { return _WPSState; } set { SetProperty(ref _WPSState, value); } }

        bool isEthernet;
        public bool IsEthernet { get { return isEthernet; } set { SetProperty(ref isEthernet, value); } }

        string _LANState;
        public string LANState { get { return _LANState; } set { SetProperty(ref _LANState, value); } }

        string _WANState;
        public string WANState { get { return _WANState; } set { SetProperty(ref _WANState, value); } }

        bool lan_dhcp;
        public bool LAN_dhcp { get { return lan_dhcp; } set { SetProperty(ref lan_dhcp, value); } }

        string lan_ipaddr;
        public string LAN_ipaddr { get { return lan_ipaddr; } set { SetProperty(ref lan_ipaddr, value); } }

        string lan_netmask;
        public string LAN_netmask { get { return lan_netmask; } set { SetProperty(ref lan_netmask, value); } }

        string lan_gateway;
        public string LAN_gateway { get { return lan_gateway; } set { SetProperty(ref lan_gateway, value); } }

        string lan_dns1;
        public string LAN_dns1 { get { return lan_dns1; } set { SetProperty(ref lan_dns1, value); } }

        string lan_dns2;
        public string LAN_dns2 { get { return lan_dns2; } set { SetProperty(ref lan_dns2, value); } }

        string lan_mac;
        public string LAN_mac { get { return lan_mac; } set { SetProperty(ref lan_mac, value); } }

        bool wan_dhcp;
        public bool WAN_dhcp { get { return wan_dhcp; } set { SetProperty(ref wan_dhcp, value); } }

        string wan_ipaddr;
        public string WAN_ipaddr { get { return wan_ipaddr; } set { SetProperty(ref wan_ipaddr, value); } }

        string wan_netmask;
        public string WAN_netmask { get { return wan_netmask; } set { SetProperty(ref wan_netmask, value); } }

        string wan_gateway;
        public string WAN_gateway { get { return wan_gateway; } set { SetProperty(ref wan_gateway, value); } }

        string wan_dns1;
        public string WAN_dns1 { get { return wan_dns1; } set { SetProperty(ref wan_dns1, value); } }

        string wan_dns2;
        public string WAN_dns2 { get { return wan_dns2; } set { SetProperty(ref wan_dns2, value); } }

        string wan_mac;
        public string WAN_mac { get { return wan_mac; } set { SetProperty(ref wan_mac, value); } }

        string wan_ssid;
        public string WAN_ssid { get { return wan_ssid; } set { SetProperty(ref wan_ssid, value); } }


        Base command;
        StringParser stringParser;

        public NetworkModel(Base command)
        {
            this.command = command;
            this.stringParser = new StringParser();
        }

        /// <summary>
        /// Runs the three queries in sequence, each awaited before the next starts. Each one
        /// returns early on its own null or empty reply without stopping the others.
        /// </summary>
        public async Task Query_Network()
        {
            await Query_LAN();
            await Query_WAN();
            await Query_SSID();
        }

        public async Task Query_LAN()
        {
            string querey = "?LAN";
            string o = await command.GetQuery(querey);

            if (o is null)
            {
                return;
            }

            string[] arr = stringParser.SmartSplit(o);
            if (arr.Length == 0)
            {
                return;
            }


            // The first field is a number where 0 means DHCP, so "0" gives LAN_dhcp true and "1"
            // gives false. Six more positions are expected after it, with the MAC at position 6.
            LAN_dhcp = (int.Parse(arr[0]) == 0);
            LAN_ipaddr = (arr[1]);
            LAN_netmask = (arr[2]);
            LAN_gateway = (arr[3]);
            LAN_dns1 = (arr[4]);
            LAN_dns2 = (arr[5]);
            LAN_mac = (arr[6]);
        }


        public async Task Query_WAN()
        {
            string querey = "?WAN";
            string o = await command.GetQuery(querey);
            if (o is null)
            {
                return;
            }

            string[] arr = stringParser.SmartSplit(o);
            if (arr.Length == 0)
            {
                return;
            }


            // Uses the same layout as the LAN reply: field 0 is 0 for DHCP, followed by address,
            // netmask, gateway, two DNS servers and MAC.
            WAN_dhcp = (int.Parse(arr[0]) == 0);
            WAN_ipaddr = (arr[1]);
            WAN_netmask = (arr[2]);
            WAN_gateway = (arr[3]);
            WAN_dns1 = (arr[4]);
            WAN_dns2 = (arr[5]);
            WAN_mac = (arr[6]);
        }

        public async Task Query_SSID()
        {
            string querey = "?SSI";
            string o = await command.GetQuery(querey);

            if (o is null)
            {
                return;
            }

            string[] arr = stringParser.SmartSplit(o);
            if (arr.Length == 0)
            {
                return;
            }

            WAN_ssid = (arr[0]);
        }

        /// <summary>
        /// Stores the first field of a WPS reply string as WPSState; an empty split leaves the
        /// previous state in place.
        /// </summary>
        public void handelWPS_ResposneParameter(string value)
        {
            string[] arr = stringParser.SmartSplit(value);
            if (arr.Length == 0)
            {
                return;
            }

            WPSState = arr[0];
        }

        /// <summary>
        /// As for WPS, keeps the first field of a LAN reply in LANState and ignores a reply that
        /// splits to nothing.
        /// </summary>
        public void handelLAN_ResposneParameter(string value)
        {
            string[] arr = stringParser.SmartSplit(value);
            if (arr.Length == 0)
            {
                return;
            }

            LANState = arr[0];
        }

        /// <summary>
        /// As for WPS, keeps the first field of a WAN reply in WANState and ignores a reply that
        /// splits to nothing.
        /// </summary>
        public void handelWAN_ResposneParameter(string value)
        {
            string[] arr = stringParser.SmartSplit(value);
            if (arr.Length == 0)
            {
                return;
            }

            WANState = arr[0];
        }

        public async Task<List<AccessPointModel>> ScanWifi()
        {
            // Each list entry describes one access point as SSID, signal level and security
            // fields.
            List<string> accessPointArray = await command.GetData("?APL");
            List<AccessPointModel> accessPointList = new List<AccessPointModel>();

            foreach (string accessPoint in accessPointArray)
            {
                AccessPointModel accessPointItem = new AccessPointModel();

                string[] parameterArray = stringParser.SmartSplit(accessPoint);
                if (parameterArray.Length == 0)
                {
                    // An entry that splits to nothing ends the scan early and returns the points
                    // found so far, without the trailing Other entry added after the loop.
                    return accessPointList;
                }

                accessPointItem.Ssid = parameterArray[0];

                // The level is bucketed into four quality steps: below 25 gives 25, 25 to 49 gives
                // 50, 50 to 74 gives 75, and 75 or more gives 100. For example, a level of 60
                // becomes 75.
                int wifiSignalLevel = int.Parse(parameterArray[1]);
                if (wifiSignalLevel < 25)
                {
                    accessPointItem.Quality = 25;
                }
                else if (wifiSignalLevel >= 22 && wifiSignalLevel < 50)
                {
                    accessPointItem.Quality = 50;
                }
                else if (wifiSignalLevel >= 50 && wifiSignalLevel < 75)
                {
                    accessPointItem.Quality = 75;
                }
                else
                {
                    accessPointItem.Quality = 100;
                }
                accessPointItem.Security = parameterArray[2];
                accessPointList.Add(accessPointItem);
            }

            // Add Other
            accessPointList.Add(new AccessPointModel { Ssid = "", Security = "OPEN", SecurityInt = 0, IsOther = true });

            // After a full pass the caller gets the points in reply order plus that final Other
            // entry, so in this case the list is never empty.
            return accessPointList;
        }

        public async Task<bool> Set_LAN()
        {
            // Applies the reverse of the query mapping: LAN_dhcp true is sent as 0 and false as 1.
            // The five addresses follow in double quotes, in the same order as in the ?LAN reply,
            // and the MAC is not sent.
            string sendData = $"#LIP {Convert.ToInt32(!LAN_dhcp)} \"{LAN_ipaddr}\" \"{LAN_netmask}\" \"{LAN_gateway}\" \"{LAN_dns1}\" \"{LAN_dns2}\"";
            return await command.SendCommand(sendData);
        }

        public async Task<bool> Set_WAN()
        {
            // Mirrors Set_LAN for the WAN interface, using the #WIP command.
            string sendData = $"#WIP {Convert.ToInt32(!WAN_dhcp)} \"{WAN_ipaddr}\" \"{WAN_netmask}\" \"{WAN_gateway}\" \"{WAN_dns1}\" \"{WAN_dns2}\"";
            return await command.SendCommand(sendData);
        }

        public async Task<bool> ConnectToAccessPoint(AccessPointModel ap)
        {
            // SSID and passphrase are wrapped in double quotes while Security is sent bare. The
            // returned bool is whatever SendCommand reports.
            string sendData = $"#APC \"{ap.Ssid}\" {ap.Security} \"{ap.Passphrase}\"";
            return await command.SendCommand(sendData);
        }

        public async Task<bool> ForgetAccessPoint()
        {
            string sendData = "#APF";
            return await command.SendCommand(sendData);
        }

        public async Task<bool> EnableWPS()
        {
            string sendData = "#WPS";
            return await command.SendCommand(sendData);
        }

        public async Task<bool> EnableAccessPointMode()
        {
            string sendData = "#P2P";
            return await command.SendCommand(sendData);
        }
    }
}
