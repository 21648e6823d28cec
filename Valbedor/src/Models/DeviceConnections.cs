/*
 * Static state shared across the app that tracks saved, connected and discovered control devices,
 * with TCP devices and BLE devices kept in separate lists, plus the most recently used device of
 * each kind.
 */
using ControlBLE;
using Plugin.BLE.Abstractions.Contracts;
using System;
using System.Collections.Generic;

namespace Valbedor.Models
{
    public static class DeviceConnections
    {
        //used for tcp control devices
        public static List<ControlItem> TCP_SavedControlList = new List<ControlItem>();
        /// <summary>
        /// Unlike the saved lists, the connected and discovered lists start null and must be
        /// assigned before use.
        /// </summary>
        public static List<ControlItem> TCP_connectedList;

        //used for ble control devices
        public static List<Guid> BLE_SavedControlList = new List<Guid>();
        public static List<Base> BLE_connectedList;
        public static List<IDevice> BLE_discoveredList;

        public static string TCP_LastControlIP { get; set; }
        public static Base BLE_LastControl { get; set; }
    }
}
