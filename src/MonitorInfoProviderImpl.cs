/*
 * Wraps the user32 GetMonitorInfo call. It first sets cbSize to the structure's marshalled size,
 * which the call requires, and returns whether the call succeeded.
 */
using System;
using System.Runtime.InteropServices;

namespace SMARTInk
{
    public class MonitorInfoProviderImpl
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto, EntryPoint = "GetMonitorInfo")]
        private static extern bool GetMonitorInfoNative(IntPtr hMonitor, ref TransparentNBMonitorInfo.MONITORINFOEX lpmi);

        public bool GetMonitorInfo(IntPtr hMon, ref TransparentNBMonitorInfo.MONITORINFOEX mi)
        {
            mi.cbSize = Marshal.SizeOf(typeof(TransparentNBMonitorInfo.MONITORINFOEX));
            return GetMonitorInfoNative(hMon, ref mi);
        }
    }
}
