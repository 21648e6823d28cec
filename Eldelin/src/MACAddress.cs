using System;
using System.Net.NetworkInformation;

namespace Eldelin
{
    public static class MACAddress
    {
        /// <summary>
        /// The 12 upper-case hex digits of the first Ethernet-sized hardware address of an
        /// interface other than loopback.
        /// </summary>
        public static string GetAsString()
        {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                var b = ni.GetPhysicalAddress().GetAddressBytes();
                if (b.Length == 6)
                    return BitConverter.ToString(b).Replace("-", "").ToUpper();
            }
            throw new Exception("no network interface with a MAC address");
        }
    }
}
