// Stand-in for the Windows desktop's windows and the library that enumerates them: the desktop is
// a table of top-level windows (hWnd -> process name) that tests and tries open and close as a user
// opens programs. No window here is a notebook window, none is minimized, and none has styles.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using SMARTInkBase;

namespace SMARTInkWindowTracker
{
    public static class DesktopWindows
    {
        private static readonly Dictionary<IntPtr, string> _windows = new Dictionary<IntPtr, string>();

        public static IntPtr Foreground { get; private set; }

        /// <summary>
        /// Opens a window; it becomes the foreground window.
        /// </summary>
        public static void Open(IntPtr hWnd, string processName)
        {
            lock (_windows)
            {
                _windows[hWnd] = processName;
                Foreground = hWnd;
            }
        }

        public static void Close(IntPtr hWnd)
        {
            lock (_windows)
            {
                _windows.Remove(hWnd);
                if (Foreground == hWnd)
                {
                    Foreground = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// The process name of an open window, null when it is not open.
        /// </summary>
        public static string ProcessName(IntPtr hWnd)
        {
            lock (_windows)
            {
                string name;
                return _windows.TryGetValue(hWnd, out name) ? name : null;
            }
        }

        internal static List<IntPtr> Handles()
        {
            lock (_windows)
            {
                return _windows.Keys.ToList();
            }
        }
    }

    public class WindowEvaluationState
    {
        public IntPtr hWnd;
        public bool bSafeFromRemoval;
        public DateTime eligibleForRemovalTime;

        public void SetSafeFromRemoval(long milliseconds)
        {
            bSafeFromRemoval = true;
            eligibleForRemovalTime = DateTime.Now.AddMilliseconds(milliseconds);
        }
    }

    public class WindowEnumerator
    {
        public delegate void AddToCurrentWindowListHandler(WindowEvaluationState state, bool bIsDisabled);
        public delegate void ClearCurrentWindowListHandler();
        public delegate void ReconcileCurrentWindowListHandler();
        public delegate void CheckNotebookTransparentModeHandler();
        public delegate void NotebookDetectedHandler(IntPtr hWnd);

        public event AddToCurrentWindowListHandler AddToCurrentWindowList;
        public event ClearCurrentWindowListHandler ClearCurrentWindowList;
        public event ReconcileCurrentWindowListHandler ReconcileCurrentWindowList;
        public event CheckNotebookTransparentModeHandler CheckNotebookTransparentMode;
        public event NotebookDetectedHandler NotebookDetected;

        public volatile bool SMARTInkShuttingDown;

        private readonly List<IntPtr> _acceptedWindows = new List<IntPtr>();
        private int _generation;

        /// <summary>
        /// Starts a pass every 500 ms on a background thread until SMARTInkShuttingDown is set or
        /// DoShutdown is called. A later init starts the passes anew.
        /// </summary>
        public void init()
        {
            SMARTInkShuttingDown = false;
            int generation = Interlocked.Increment(ref _generation);
            new Thread(() => Run(generation)) { IsBackground = true, Name = "WindowEnumerator" }.Start();
        }

        /// <summary>
        /// Enumerates a window that is not a top-level window of the desktop too.
        /// </summary>
        public void acceptWindow(IntPtr hWnd)
        {
            lock (_acceptedWindows)
            {
                if (!_acceptedWindows.Contains(hWnd))
                {
                    _acceptedWindows.Add(hWnd);
                }
            }
        }

        public bool IsMinimized(IntPtr hWnd)
        {
            return false;
        }

        public IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex)
        {
            return IntPtr.Zero;
        }

        /// <summary>
        /// Stops the passes and shuts the running WPF application down on its own thread.
        /// </summary>
        public void DoShutdown()
        {
            Interlocked.Increment(ref _generation);
            ShutdownApplication();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShutdownApplication()
        {
            Application app = Application.Current;
            if (app != null)
            {
                app.Dispatcher.BeginInvoke(new Action(app.Shutdown));
            }
        }

        private void Run(int generation)
        {
            while (!SMARTInkShuttingDown && generation == _generation)
            {
                try
                {
                    Pass();
                }
                catch (Exception e)
                {
                    Logger.LogException("WindowEnumerator", e);
                }
                Thread.Sleep(500);
            }
        }

        private void Pass()
        {
            if (ClearCurrentWindowList != null)
            {
                ClearCurrentWindowList();
            }

            object oShowForegroundOnly = Settings.GetSettingValue(null, "ShowForegroundOnly");
            bool bForegroundOnly = oShowForegroundOnly is int && (int)oShowForegroundOnly == 1;
            IntPtr foreground = DesktopWindows.Foreground;
            List<IntPtr> windows = DesktopWindows.Handles();
            lock (_acceptedWindows)
            {
                windows.AddRange(_acceptedWindows.Except(windows));
            }
            foreach (IntPtr hWnd in windows)
            {
                if (AddToCurrentWindowList != null)
                {
                    AddToCurrentWindowList(new WindowEvaluationState { hWnd = hWnd }, bForegroundOnly && hWnd != foreground);
                }
            }

            if (CheckNotebookTransparentMode != null)
            {
                CheckNotebookTransparentMode();
            }
            if (ReconcileCurrentWindowList != null)
            {
                ReconcileCurrentWindowList();
            }
        }
    }
}
