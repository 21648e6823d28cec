/*
 * Lists this machine's IPv4 addresses from interfaces that are up, keeping loopback addresses
 * apart so that they come last.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Eldelin
{
    public static class IPAddresses
    {
        /// <summary>
        /// The IPv4 addresses of the interfaces that are up, other interfaces before loopback.
        /// </summary>
        public static string[] GetAll()
        {
            var list = new List<string>();
            var loop = new List<string>();
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                // A loopback interface passes even when it is not reported Up; any other interface
                // must be Up.
                if (ni.OperationalStatus != OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    continue;
                foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                    if (ua.Address.AddressFamily == AddressFamily.InterNetwork)
                        (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback ? loop : list).Add(ua.Address.ToString());
            }
            list.AddRange(loop);
            return list.ToArray();
        }
    }
}
