/*
 * Reports the seconds since the system booted. It calls the native NtQuerySystemInformation for
 * time-of-day information and subtracts the boot time from the current time, both counted in
 * 100-nanosecond units. It needs ntdll.dll to be loadable.
 */
using System;
using System.Runtime.InteropServices;

namespace Eldelin {
    public class Uptime {
        [DllImport("ntdll.dll")]
        internal static extern NT_STATUS NtQuerySystemInformation(SYSTEM_INFORMATION_CLASS SystemInformationClass,
          ref systime s, int SystemInformationLength, out int ReturnLength);

        /// <summary>
        /// Field order and widths set the native layout the call fills: boot time, current time,
        /// time-zone bias, then the time-zone id.
        /// </summary>
        internal struct systime {
            internal UInt64 boottime;
            internal UInt64 currenttime;
            internal UInt64 timezonebias;
            internal UInt32 timezoneid;
        }

        internal enum NT_STATUS {
            STATUS_SUCCESS = 0x00000000,
            STATUS_INFO_LENGTH_MISMATCH = unchecked((int)0xC0000004),
            STATUS_BUFFER_OVERFLOW = unchecked((int)0x80000005),
        }

        internal enum SYSTEM_INFORMATION_CLASS {
            SystemBasicInformation = 0,
            SystemPerformanceInformation = 2,
            SystemTimeOfDayInformation = 3,
            SystemProcessInformation = 5,
            SystemProcessorPerformanceInformation = 8,
            SystemHandleInformation = 16,
            SystemInterruptInformation = 23,
            SystemExceptionInformation = 33,
            SystemRegistryQuotaInformation = 37,
            SystemLookasideInformation = 45
        }

        public static UInt64 Seconds
        {
            get
            {
                int rl;
                systime td = new systime();
                // 28 is the byte count of the fields, three 8-byte values plus one 4-byte value.
                // The returned status is ignored.
                NtQuerySystemInformation(SYSTEM_INFORMATION_CLASS.SystemTimeOfDayInformation, ref td, 28, out rl);
                // Dividing by 10,000,000 converts 100-nanosecond units to whole seconds,
                // truncating. For example, 36,000,000,000 units gives 3600.
                return (td.currenttime-td.boottime)/10000000;
            }
        }
    }

}
