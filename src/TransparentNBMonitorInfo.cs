/*
 * Keeps one process-wide list of monitor handles, reached through GetInstance, on which a
 * transparent notebook window is shown. Add and Remove change the list, IsInNBTransparentMonitors
 * maps a window to its monitor and looks it up, and UpdateNBTransparentMonitor drops handles whose
 * monitor info can no longer be read. Each of these methods takes the list's lock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SMARTInk
{
    /// <summary>
    /// The monitors on which ink is off while a transparent notebook window shows.
    /// </summary>
    public class TransparentNBMonitorInfo
    {
        private static readonly TransparentNBMonitorInfo _instance = new TransparentNBMonitorInfo();

        internal readonly List<IntPtr> m_monitors = new List<IntPtr>();

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hWnd, uint nIndex);

        public static TransparentNBMonitorInfo GetInstance()
        {
            return _instance;
        }

        public void AddNBTransparentMonitor(IntPtr hMon)
        {
            lock (m_monitors)
            {
                // Each handle is kept once, so a single Remove clears it.
                if (!m_monitors.Contains(hMon))
                {
                    m_monitors.Add(hMon);
                }
            }
        }

        public void RemoveNBTransparentMonitor(IntPtr hMon)
        {
            lock (m_monitors)
            {
                m_monitors.Remove(hMon);
            }
        }

        public bool IsInNBTransparentMonitors(IntPtr hWnd)
        {
            // Flag 2 asks for the nearest monitor, so a window lying off every screen still maps
            // to one. The native call runs outside the lock.
            IntPtr hMon = MonitorFromWindow(hWnd, 2);
            lock (m_monitors)
            {
                return m_monitors.Contains(hMon);
            }
        }

        /// <summary>
        /// Drops every monitor whose monitor info can no longer be read, such as after a display change.
        /// </summary>
        public void UpdateNBTransparentMonitor()
        {
            MonitorInfoProviderImpl infoProvider = new MonitorInfoProviderImpl();
            lock (m_monitors)
            {
                // A handle stays only while GetMonitorInfo still succeeds for it.
                m_monitors.RemoveAll(hMon =>
                {
                    MONITORINFOEX mi = new MONITORINFOEX();
                    return !infoProvider.GetMonitorInfo(hMon, ref mi);
                });
            }
        }

        /// <summary>
        /// The field order and sizes must match the Win32 MONITORINFOEX, because the struct is
        /// marshalled to user32 and cbSize is computed from it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MONITORINFOEX
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szDevice;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int _Left;
            public int _Top;
            public int _Right;
            public int _Bottom;
        }
    }
}
