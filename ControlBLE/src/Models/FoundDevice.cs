/*
 * Pairs a Plugin.BLE device with a display name and orders instances by that name using ordinal,
 * case-sensitive comparison, so "Zeta" sorts before "alpha".
 */
using System;
using Plugin.BLE.Abstractions.Contracts;

namespace ControlBLE.Models
{
    public class FoundDevice : IComparable<FoundDevice>
    {
        public IDevice Device { get; set; }
        public string FullName { get; set; }

        public int CompareTo(FoundDevice other)
        {
            return string.Compare(this.FullName, other.FullName, StringComparison.Ordinal);
        }
    }
}
