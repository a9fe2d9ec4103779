using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Threading;
using SMARTInkBase;
using SMARTInkSBSDKConnector;
using SMARTInkOverlayBase;
using SMARTInkOfficeOverlay;
using SMARTInkWindowTracker;
using SMARTInkDefaultOverlay;
using SMARTInkBase.SBSDK;

namespace SMARTInk
{
    public class SMARTInkController : IOverlayHelper
    {
        #region Constants

        private const string BoardDrivers_Machine_KEY = @"Software\SMART Technologies\SMART Board Drivers\Machine";
        private const string CalligraphicInk_Default = "CalligraphicInkDefault";

        #endregion

        #region Member Variables

        private Dictionary<IntPtr, IOverlay> m_overlays = new Dictionary<IntPtr,IOverlay>();

        private List<WindowEvaluationState> m_currentWindowList = new List<WindowEvaluationState>();
        private List<WindowEvaluationState> m_disabledWindowList = new List<WindowEvaluationState>();
        private List<WindowEvaluationState> m_safeFromDeletionWindowList = new List<WindowEvaluationState>();
        private List<WindowEvaluationState> m_previouslyDisabledWindowList = new List<WindowEvaluationState>();
        private WindowEnumerator m_enumerator;
        private OverlayController m_overlayController;
        private OverlayMode m_overlayStartMode = OverlayMode.OverlayModeDraw;
        private List<PendingCommsMessage> _pendingMessages = new List<PendingCommsMessage>();
        private Queue<IOverlay> _bubbleOverlayQueue = new Queue<IOverlay>();
        private static bool _hasShownSMARTInkIsChangingBubble = false;

        private ToolChangeEventHandler m_fOnToolChange = null;
        private BoardNumberChangeHandler m_fOnBoardNumberChanged = null;
        private EnumerationStateChangeHandler m_fOnEnumerationStateChanged = null;
        private CalligraphicInkChangeHandler m_fOnCalligraphicInkChanged = null;

        private bool? bEnumeratorNeedsInitialization = null;
        private bool bIgnoreNoBoards = false;

        private SBSDKConnector _connectorInstance;
        private Dictionary<IntPtr, List<IntPtr>> m_transparentNB = new Dictionary<IntPtr, List<IntPtr>>();
        private Dictionary<IntPtr, List<IntPtr>> m_currentTransparentNB = new Dictionary<IntPtr, List<IntPtr>>();

        private static Microsoft.Win32.RegistryKey HKLM_KEY = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);

        private List<IntPtr> addingWindows = new List<IntPtr>();

        private List<IntPtr> registeredAddins = new List<IntPtr>();

        private DispatcherTimer _dispatcherTimer = null;
        
        private bool _showChangingLink = false;
        private bool _waitingForLoadedEvent;
        private bool _shouldShowBubble;
        #endregion

        #region Events

        /// <summary>
        /// The delegate for listening to enumeration state changes
        /// </summary>
        public delegate void EnumerationStateChangeHandler(bool bIsEnumerating);

        public event ToolChangeEventHandler OnToolChange
        {
            add 
            { 
                m_fOnToolChange += value;
            }
            remove 
            { 
                m_fOnToolChange -= value; 
            }
        }
        /// <summary>
        /// The delegate for listening to board number changed events 
        /// (need to listen on the currently attached board number changing)
        /// </summary>
        public event BoardNumberChangeHandler BoardNumberChanged
        {
            add 
            { 
                m_fOnBoardNumberChanged += value;
            }
            remove 
            { 
                m_fOnBoardNumberChanged -= value; 
            }
        }

        /// <summary>
        /// The delegate for listening to enumeration enumeration state events
        /// </summary>
        public event EnumerationStateChangeHandler EnumerationStateChanged
        {
            add
            {
                m_fOnEnumerationStateChanged += value;
            }
            remove
            {
                m_fOnEnumerationStateChanged -= value;
            }
        }

        /// <summary>
        /// The delegate for listening to board calligraphic ink change events
        /// </summary>
        public event CalligraphicInkChangeHandler CalligraphicInkChanged
        {
            add
            {
                m_fOnCalligraphicInkChanged += value;
            }
            remove
            {
                m_fOnCalligraphicInkChanged -= value;
            }
        }

        #endregion
        #region Properties

        /// <summary>
        /// Public accessor for the SBSDK connector object.
        /// This object is used by add-ins to talk with the board.
        /// </summary>
        public SBSDKConnector SBSDKConnectorInstance
        {
            get
            {
                return _connectorInstance;
            }
        }

        /// <summary>
        /// Methods to call from the UI thread only
        /// </summary>
        private delegate void CreateOverlayDelegate(IntPtr hWnd, bool ignoreNullOverlay);
        private delegate void CloseOverlayDelegate(IOverlay overlay);
        private delegate void CheckForegroundDelegate(IntPtr hWnd);
        #endregion
        #region Constructors

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hWnd, uint nIndex);

        /// <summary>
        /// Constructor
        /// </summary>
        public SMARTInkController(SBSDKConnector connectorInstance)
        {
            Logger.Log(LogLevel.DEBUG, "SMARTInkController",
                "{0}: Creating controller object", DateTime.Now.ToString());

            // hold on to the connector object instance.
            _connectorInstance = connectorInstance;

            // create the overlay controller
            Logger.Log(LogLevel.DEBUG, "SMARTInkController", "{0}: Creating overlay controller", DateTime.Now.ToString());
            m_overlayController = new OverlayController(new WindowsRegistry());

            // create and initialize the enumerator
            Logger.Log(LogLevel.DEBUG, "SMARTInkController", "{0}: Creating window enumerator", DateTime.Now.ToString());
            m_enumerator = new WindowEnumerator();
            m_enumerator.AddToCurrentWindowList += new WindowEnumerator.AddToCurrentWindowListHandler(this.enumerator_AddToCurrentWindowList);
            m_enumerator.ClearCurrentWindowList += new WindowEnumerator.ClearCurrentWindowListHandler(this.enumerator_ClearCurrentWindowList);
            m_enumerator.ReconcileCurrentWindowList += new WindowEnumerator.ReconcileCurrentWindowListHandler(this.enumerator_ReconcileCurrentWindowList);
            m_enumerator.CheckNotebookTransparentMode += new WindowEnumerator.CheckNotebookTransparentModeHandler(this.enumerator_CheckNotebookTransparentMode);
            m_enumerator.NotebookDetected += new WindowEnumerator.NotebookDetectedHandler(this.enumerator_NotebookDetected);

            // Attach event handler to handle session ending/logoff event
            SystemEvents.SessionEnding += new Microsoft.Win32.SessionEndingEventHandler(SystemEvents_SessionEnding);

            // SBSDKConnector Event Subscriptions
            _connectorInstance.OnToolChange += new ToolChangeEventHandler(this.SMARTInkController_OnToolChange);
            _connectorInstance.BoardNumberChanged += new BoardNumberChangeHandler(this.SMARTInkController_BoardNumberChanged);
            _connectorInstance.CalligraphicInkChanged += new CalligraphicInkChangeHandler(SMARTInkController_CalligraphicInkChanged);
            SystemEvents.DisplaySettingsChanged += SystemEvent_DisplaySettingsChanged;

            // Start com listener
            Logger.Log(LogLevel.DEBUG, "SMARTInkController", "{0}: Initializing communications layer", DateTime.Now.ToString());
            InkPipeComms.Init(this);

            Logger.Log(LogLevel.DEBUG, "SMARTInkController", "{0}: Created successfully", DateTime.Now.ToString());

            // After the fixed cutoff date, every overlay shows the changing link. Before it, a
            // timer checks every 5 minutes and turns the link on once the date passes.
            if (PassedSetDate())
            {
                _showChangingLink = true;
                bool dontShowAgain = Settings.GetSettingsBool(null, "DontShowBubbleAgain");
                if (!dontShowAgain)
                {
                    _shouldShowBubble = true;
                }
            }
            else
            {
                _dispatcherTimer = new DispatcherTimer();
                _dispatcherTimer.Tick += dispatcherTimer_Tick;
                _dispatcherTimer.Interval = new TimeSpan(0, 5, 0);
                _dispatcherTimer.Start();
            }
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (PassedSetDate())
            {
                // The timer stops on the first tick past the date, and existing overlays get the
                // link. New overlays get it from _showChangingLink.
                _dispatcherTimer.Stop();
                _dispatcherTimer = null;
                ShowChangingLinkOnExistingOverlays();
                _showChangingLink = true;
            }
        }

        private void ShowChangingLinkOnExistingOverlays()
        {
            foreach (var overlay in m_overlays.Values)
            {
                overlay.ShowSMARTInkIsChangingLink();
            }
        }

        private static bool PassedSetDate()
        {
            var expirationDate = new DateTime(2014, 9, 29);
            if (DateTime.Now >= expirationDate) return true;
            return false;
        }

        private void SystemEvent_DisplaySettingsChanged(object sender, EventArgs e)
        {
            TransparentNBMonitorInfo.GetInstance().UpdateNBTransparentMonitor();
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~SMARTInkController()
        {
            SystemEvents.DisplaySettingsChanged -= SystemEvent_DisplaySettingsChanged;
            m_overlays.Clear();
        }

        internal WindowEnumerator WindowEnumerator
        {
            get { return m_enumerator; }
        }

        internal DesktopOverlayWindow DesktopOverlay { get; set; }

        #endregion

        #region Init and Close

        /// <summary>
        /// Starts the window enumerator thread.
        /// </summary>
        public void init()
        {
            Logger.Log(LogLevel.DEBUG, "{0}: SMARTInkController",
                "Initializing ...", DateTime.Now.ToString());

            RegistryKey k = Registry.LocalMachine.OpenSubKey(@"Software\SMART Technologies\SMART Ink");
            Object oIgnoreNoBoards = (k == null ? null : k.GetValue("IgnoreNoBoards"));
            if (k != null) k.Close();
            if ((oIgnoreNoBoards != null) && (((int)oIgnoreNoBoards) == 1))
            {
                bIgnoreNoBoards = true;
            }

            bEnumeratorNeedsInitialization = true;
            // In autorun, the enumerator start is deferred to a later CheckToStartWindowEnumerator
            // call, such as on a board number change.
            if (!App.bIsAutoRun)
            {
                CheckToStartWindowEnumerator();
            }

            Logger.Log(LogLevel.DEBUG, "{0}: SMARTInkController",
                "Initialization complete", DateTime.Now.ToString());
        }

        /// <summary>
        /// Check if window enumerator have been started.
        /// </summary>
        public bool EnumeratingWindows
        {
            get
            {
                // A null value means init has not run, and true means it is waiting to start; only
                // false reports enumerating.
                return (bEnumeratorNeedsInitialization.HasValue && !bEnumeratorNeedsInitialization.Value);
            }
        }

        /// <summary>
        /// Starts the window enumerator thread if settings indicate yes, and
        /// past actions have been taken to indicate yes.
        /// </summary>
        public void CheckToStartWindowEnumerator()
        {
            Logger.Log(LogLevel.DEBUG, "{0}: SMARTInkController",
                "CheckToStartWindowEnumerator starting ...", DateTime.Now.ToString());

            IRegistry wr = new WindowsRegistry();
            Object oShowForegroundOnly = Settings.GetSettingValue(null, "ShowForegroundOnly", wr);

            // If MPPE is enabled, after management client is disabled, windows don't disable 
            //  ink automatically. Hence check for both opacity&alpha for foreground mach
            bool bHasAttachedBoards =
                SettingsHelper.IsMPPEInstalledAndActivated(false) ?
                (SMARTInkSBSDKConnector.BoardInfo.GetInstance().HasAttachedBoard() ||
                                    ((oShowForegroundOnly != null) && (oShowForegroundOnly is int) &&
                              ((int)oShowForegroundOnly == 1))) :
                            SMARTInkSBSDKConnector.BoardInfo.GetInstance().HasAttachedBoard();
            if (bHasAttachedBoards)
            {
                m_overlayStartMode = OverlayMode.OverlayModeDraw;
            }
            else
            {
                Logger.Log(LogLevel.DEBUG, "SMARTInkController",
                    "{0}: CheckToStartWindowEnumerator - No boards are attached.", DateTime.Now.ToString());
            }

            // CASE 24642: Checking nullable value should go before evaluating bHasAttachedBoards 
            //  inorder to start the Enumerator after startup(along with MIP/MPPE 
            //  and when foreground settings is enabled) and Autodesk apps
            if (bEnumeratorNeedsInitialization.HasValue && (bEnumeratorNeedsInitialization.Value == true))
            {
                // The enumerator starts only once, and only with an attached board or when the
                // IgnoreNoBoards registry value equals 1. It stays pending, and the check is
                // repeated on board number or ShowForegroundOnly changes.
                if ((bHasAttachedBoards || bIgnoreNoBoards))
                {
                    Logger.Log(LogLevel.DEBUG, "SMARTInkController",
                        "{0}: Starting window enumerator", DateTime.Now.ToString());

                    m_enumerator.init();
                    bEnumeratorNeedsInitialization = false;

                    if (m_fOnEnumerationStateChanged != null)
                    {
                        m_fOnEnumerationStateChanged(true);
                    }
                }
            }

            Logger.Log(LogLevel.DEBUG, "SMARTInkController", "{0}: CheckToStartWindowEnumerator complete", DateTime.Now.ToString());
        }

        /// <summary>
        /// Closes the controller object.
        /// This method will request that all of the individual overlay objects close.
        /// </summary>
        public void Close()
        {
            Logger.Log(LogLevel.DEBUG, "SMARTInkController",
                "{0}: Closing ...", DateTime.Now.ToString());

            // stop interacting with the overlays
            m_enumerator.SMARTInkShuttingDown = true;

            // wait for the enumerator to potentially finish before closing the overlays
            Thread.Sleep(200);

            // request close for all overlays
            foreach (KeyValuePair<IntPtr, IOverlay> keyValue in m_overlays)
            {
                IOverlay overlay = keyValue.Value;
                CloseOverlay(overlay);
            }

            m_overlays.Clear();
            m_previouslyDisabledWindowList.Clear();
            // Clearing m_previouslyDisabledWindowList means that after a restart, no window is
            // treated as newly re-enabled.
            InkPipeComms.GetInstance().ForceRemoveOverlay();

            Logger.Log(LogLevel.DEBUG, "SMARTInkController", "{0}: Closing complete", DateTime.Now.ToString());
        }

        /// <summary>
        /// When the calibration is updated, the SBSDK instance needs to be reset.
        /// </summary>
        public void ResetBoardInstance()
        {
            _connectorInstance.Reset();
        }

        #endregion

        #region Enumerator events

        /// <summary>
        /// Callback when the enumerator has found another valid window to possibly create overlays for.
        /// </summary>
        /// <param name="state"></param>
        /// <param name="bIsDisabled"></param>
        public void enumerator_AddToCurrentWindowList(WindowEvaluationState state, bool bIsDisabled)
        {
            //For each window ..Saving all windows in the list. Class WindowEvaluationState and 
            //interface IOverlay have been modified for this
            if (bIsDisabled)
            {
                m_disabledWindowList.Add(state);
            }
            else
            {
                m_currentWindowList.Add(state);
            }
        }

        /// <summary>
        /// Callback when the enumerator is about to create another instance of the window list
        /// </summary>
        public void enumerator_ClearCurrentWindowList()
        {
            //We need to cache the disabled windows list here in order to show/hide the overlay for them if forgeoundOnly setting is used.
            m_previouslyDisabledWindowList = m_disabledWindowList;
            m_currentWindowList.Clear();
            m_disabledWindowList = new List<WindowEvaluationState>();
        }

        /// <summary>
        /// Callback when the enumerator has completed the creation of the current window list
        /// </summary>
        public void enumerator_ReconcileCurrentWindowList()
        {
            // Departures are handled before arrivals so that a handle being closed is not also
            // counted as already having an overlay. Pending messages go out last, after creation
            // has been queued.
            RemoveOverlaysForApplicationsDeparted();
            AddOverlaysForApplicationsArrived();
            // Send pending messages to the newly created overlays
            if (_pendingMessages != null && _pendingMessages.Count > 0)
            {
                SendPendingMessages();
            }
        }

        /// <summary>
        /// Re-enables ink on the given monitor.
        /// </summary>
        /// <param name="hMon"></param>
        public void InkEnable(IntPtr hMon)
        {
            TransparentNBMonitorInfo.GetInstance().RemoveNBTransparentMonitor(hMon);
            NotifyOverlays();
        }

        /// <summary>
        /// Re-enables ink on the monitor holding the given window.
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="hMon"></param>
        public bool InkEnable(IntPtr hWnd, out IntPtr hMon)
        {
            // Get monitor Id from Hwnd
            hMon = MonitorFromWindow(hWnd, 2);

            // Notebook insert monitor
            if (TransparentNBMonitorInfo.GetInstance().IsInNBTransparentMonitors(hWnd))
            {
                TransparentNBMonitorInfo.GetInstance().RemoveNBTransparentMonitor(hMon);
                NotifyOverlays();
                return true;
            }

            return false;
        }

        public bool InkDisable(IntPtr hWnd, out IntPtr hMon)
        {
            // Get monitor Id from Hwnd
            hMon = MonitorFromWindow(hWnd, 2);

            // Notebook insert monitor
            if (!TransparentNBMonitorInfo.GetInstance().IsInNBTransparentMonitors(hWnd))
            {
                // The bubble appears only when the monitor is newly disabled. Returning false
                // tells the caller the window's monitor was already disabled.
                ShowBubble(hMon, hWnd);

                TransparentNBMonitorInfo.GetInstance().AddNBTransparentMonitor(hMon);
                NotifyOverlays();
                return true;
            }
            return false;
        }

        private void ShowBubble(IntPtr hMon, IntPtr hWnd)
        {
            var mi = new TransparentNBMonitorInfo.MONITORINFOEX();
            var infoProvider = new MonitorInfoProviderImpl();
            var found = infoProvider.GetMonitorInfo(hMon, ref mi);
            if (found)
            {
                // The bubble is centred on the monitor rectangle. Example: left 1920 and right
                // 3840 give centerX 2880. Nothing is shown if the monitor info lookup fails.
                double centerX = mi.rcMonitor._Left + (mi.rcMonitor._Right - mi.rcMonitor._Left) / 2;
                double centerY = mi.rcMonitor._Top + (mi.rcMonitor._Bottom - mi.rcMonitor._Top) / 2;

                TransparentNBNotificationBubble popup = new TransparentNBNotificationBubble(centerX, centerY, hWnd);
                popup.Show();
            }
        }

        private void NotifyOverlays()
        {
            if (this.DesktopOverlay != null)
                this.DesktopOverlay.OnNBTransparentModeChanged();

            foreach (KeyValuePair<IntPtr, IOverlay> keyValue in m_overlays)
            {
                keyValue.Value.OnNBTransparentModeChanged();
            }
        }


        /// <summary>
        /// Records a detected notebook window when it is in transparent mode.
        /// </summary>
        /// <param name="hWnd"></param>
        private void enumerator_NotebookDetected(IntPtr hWnd)
        {
            if (m_enumerator != null)
            {
                // if window has WS_EX_TRANSPARENT style set, then assuming it is the notebook.

                if ((m_enumerator.GetWindowLongPtr(hWnd, -20).ToInt64() & 0x00080000) != 0)
                {
                    // Get monitor Id from Hwnd
                    IntPtr hMon = MonitorFromWindow(hWnd, 2);

                    // Windows are grouped per monitor, so one monitor can hold several transparent
                    // windows in a pass. The same handle reported twice in a pass is added twice.
                    if (m_currentTransparentNB.ContainsKey(hMon))
                    {
                        m_currentTransparentNB[hMon].Add(hWnd);
                    }
                    else
                    {
                        List<IntPtr> hWndTransparentNB = new List<IntPtr>();
                        hWndTransparentNB.Add(hWnd);
                        m_currentTransparentNB[hMon] = hWndTransparentNB;
                    }
                }
            }
        }

        /// <summary>
        /// Compares the transparent notebook windows found in this pass with the previous pass.
        /// </summary>
        private void enumerator_CheckNotebookTransparentMode()
        {
            // Check whether the current TransparentNBMonitors list  has changes
            bool bNotifyOverlays = false;

            // Check if current transparentNB don't exist in previous transparentNB
            foreach (KeyValuePair<IntPtr, List<IntPtr>> curHwndTransparentNBPair in m_currentTransparentNB)
            {
                // A monitor that already had transparent notebook windows only raises a bubble for
                // windows not seen last pass. The monitor is already registered, so overlays are
                // not notified again.
                if (m_transparentNB.ContainsKey(curHwndTransparentNBPair.Key))
                {
                    for (int i = 0; i < curHwndTransparentNBPair.Value.Count; i++)
                    {
                        if (!(m_transparentNB[curHwndTransparentNBPair.Key].Contains(curHwndTransparentNBPair.Value[i])))
                        {
                            ShowBubble(curHwndTransparentNBPair.Key, curHwndTransparentNBPair.Value[i]);
                        }
                    }
                }
                else
                {
                    // A monitor seen for the first time gets a bubble for every window on it. It
                    // is then registered as a transparent-notebook monitor, and overlays must
                    // refresh.
                    for (int i = 0; i < curHwndTransparentNBPair.Value.Count; i++)
                    {
                        ShowBubble(curHwndTransparentNBPair.Key, curHwndTransparentNBPair.Value[i]);
                    }

                    TransparentNBMonitorInfo.GetInstance().AddNBTransparentMonitor(curHwndTransparentNBPair.Key);
                    bNotifyOverlays = true;
                }
            }

            // Check if previous transparentNB don't exist in current transparentNB 
            // This won't happen in notebook since once opens, should stay until closed only.
            foreach (KeyValuePair<IntPtr, List<IntPtr>> prevHwndTransparentNBPair in m_transparentNB)
            {
                // A monitor is only unregistered when none of its windows were seen this pass.
                // Losing one of several windows on a monitor leaves it registered.
                if (!m_currentTransparentNB.ContainsKey(prevHwndTransparentNBPair.Key))
                {
                    TransparentNBMonitorInfo.GetInstance().RemoveNBTransparentMonitor(prevHwndTransparentNBPair.Key);
                    bNotifyOverlays = true;
                }
            }

            if (bNotifyOverlays)
            {
                // Notify Overlays
                NotifyOverlays();
            }

            // Move current to previous and clear current
            Dictionary<IntPtr, List<IntPtr>> temp = m_currentTransparentNB;
            // The two dictionaries are swapped rather than copied, so no new allocation is made
            // per pass. After the swap, this pass's findings become the baseline for the next
            // comparison, and the old baseline is cleared and reused to collect the next pass.
            m_currentTransparentNB = m_transparentNB;
            m_transparentNB = temp;
            m_currentTransparentNB.Clear();
        }

        #endregion

        #region Overlay creation and deletion

        /// <summary>
        /// This method will evaluate the overlays that are loaded and ready to be closed.
        /// This method will check the enumerated window list to see if the target window still exists.
        /// If the target window no longer exists the overlay will be scheduled to close on the UI thread.
        /// If the target window has been disabled, the overlay will be hidden.
        /// </summary>
        private void RemoveOverlaysForApplicationsDeparted()
        {
            //Make sure all elements in the safeFromDeletionList are within their eligibleForRemovalTime, Otherwise eliminate them from the list.
            //Note that we can't modify the list while iterating through, index starts from the end going backward
            bool acquiredLock = false;
            // The list is walked backward so that RemoveAt does not shift entries still to be
            // visited. The lock is taken because FindOverlayRequest adds to this list from another
            // caller.
            try
            {
                //m_safeFromDeletionWindowList is modified by FindOverlayRequest too
                Monitor.Enter(m_safeFromDeletionWindowList, ref acquiredLock);
                int count = m_safeFromDeletionWindowList.Count;
                DateTime now = DateTime.Now;
                for (int index = count - 1; index >= 0; index--)
                {
                    // Entries leave the list only once their removal time has passed. Example:
                    // SetSafeFromRemoval(500L) made at t keeps the window protected on passes
                    // until roughly t plus that span.
                    if ((m_safeFromDeletionWindowList[index].bSafeFromRemoval) && (m_safeFromDeletionWindowList[index].eligibleForRemovalTime < now))
                    {
                        m_safeFromDeletionWindowList[index].bSafeFromRemoval = false;
                        m_safeFromDeletionWindowList.RemoveAt(index);
                    }
                }
            }
            finally
            {
                if (acquiredLock)
                {
                    Monitor.Exit(m_safeFromDeletionWindowList);
                }
            }

            // get a list of handles.
            List<IntPtr> hWndsToRemove = new List<IntPtr>();
            // The UI thread adds overlays while this pass runs, so the pass walks a copy taken
            // under the lock and removes under it.
            KeyValuePair<IntPtr, IOverlay>[] overlays;
            lock (m_overlays) overlays = m_overlays.ToArray();
            foreach (KeyValuePair<IntPtr, IOverlay> keyvalue in overlays)
            {
                IntPtr hWndOverlay = keyvalue.Key;

                // check if the target window still exists.
                bool bIsMinimized = m_enumerator.IsMinimized(hWndOverlay);

                // An overlay is only closed when its window is absent from both the enabled and
                // disabled lists and is not minimized. Minimized or disabled windows keep their
                // overlay so ink survives a restore.
                if ((m_currentWindowList.Count(s => s.hWnd == hWndOverlay) == 0) &&
                    (!bIsMinimized) && m_disabledWindowList.Count(s => s.hWnd == hWndOverlay) == 0)
                {
                    //Windows that are still protected from deletion keep their overlay until their protection time has expired.
                    lock (m_safeFromDeletionWindowList)
                    {
                        if (m_safeFromDeletionWindowList.Count(s => s.hWnd == hWndOverlay) == 0)
                        {
                            hWndsToRemove.Add(hWndOverlay);
                        }
                    }
                }
                if (m_disabledWindowList.Count(s => s.hWnd == hWndOverlay) > 0)
                {
                    // Need to check if the window was not disabled in previous iteration
                    if (0 == m_previouslyDisabledWindowList.Count(s => s.hWnd == hWndOverlay))
                    {
                        //hide the overlay
                        keyvalue.Value.Hide();
                    }
                }
            }

            // remove overlays for old windows (close and schedule delete of overlay window)
            lock (m_overlays)
            {
                foreach (IntPtr hWnd in hWndsToRemove)
                {
                    IOverlay overlay = m_overlays[hWnd];
                    MainThreadInvoker.BeginInvoke(new CloseOverlayDelegate(this.CloseOverlay), overlay);
                    m_overlays.Remove(hWnd);
                }
            }
        }

        private void SendPendingMessages()
        {
            DateTime currentTime = DateTime.Now;
            // The list is snapshotted and cleared first because PassMessage re-adds a message
            // whose overlay still does not exist. Each message therefore gets one more try per
            // pass until it is 3 seconds old.
            PendingCommsMessage[] pendingMessages = _pendingMessages.ToArray();
            _pendingMessages.Clear();
            foreach (PendingCommsMessage message in pendingMessages)
            {
                if ((currentTime - message.Timestamp).TotalSeconds < 3)
                {
                    this.PassMessage(message.HWND, message.MSG, message.Timestamp);
                }
            }
        }

        /// <summary>
        /// Method that adds an overlay for applications.
        /// This method identifies applications that currently exist in the enumerated list, that
        /// do not have an overlay yet.  It schedules the overlay for creation on the UI thread
        /// for each application detected.
        /// </summary>
        private void AddOverlaysForApplicationsArrived()
        {
            // creation phase
            if (Application.Current == null) return;

            foreach (WindowEvaluationState enumState in m_currentWindowList)
            {
                IntPtr hWnd = enumState.hWnd;
                // make sure that we aren't already creating or acknowledging this window.
                lock (m_overlays)
                {
                    if (!m_overlays.ContainsKey(hWnd) && !addingWindows.Contains(hWnd))
                    {
                        addingWindows.Add(hWnd);
                        MainThreadInvoker.BeginInvoke(new CreateOverlayDelegate(CreateOverlayForWindow), hWnd, false);
                    }
                }

                //Show the overlay related to the window if it was disabled in the previous iteration.
                if (m_previouslyDisabledWindowList.Count(s => s.hWnd == hWnd) > 0)
                {
                    if (m_overlays.ContainsKey(hWnd))
                    {
                        MainThreadInvoker.BeginInvoke(new Action<IntPtr>(ShowOverlay), hWnd);
                    }
                }

            }
        }

        private void ShowOverlay(IntPtr hWnd)
        {
            try
            {
                if (m_overlays.ContainsKey(hWnd))
                {
                    m_overlays[hWnd].Show();
                }
            }
            catch (Exception e)
            {
                Logger.LogException("SMARTInkController:ShowOverlay", e);
                throw;
            }
        }

        private void CreateOverlayForWindow(IntPtr hWnd, bool excludeNullOverlay)
        {
            try
            {
                // A forced request may replace a NullOverlay placeholder with a real overlay.
                // Without forcing, a window that already holds a NullOverlay is left as is.
                if (excludeNullOverlay && m_overlays.ContainsKey(hWnd) && m_overlays[hWnd] is NullOverlay)
                {  // We had a NullOverlay we were trying to replace
                    lock (m_overlays) m_overlays.Remove(hWnd);
                }
                if (!m_overlays.ContainsKey(hWnd))
                {   // Still need to create a new overlay, or a new one of a more useful type.
                    // Under regular configurations and 9 out of 10 times, overlay will be a SMARTDefaultOverlay but if companion library
                    // are on the machine and their resources existfor the app hWnd, then another overlay type will be returned.
                    IOverlay overlay = m_overlayController.CreateOverlayForWindow(this, hWnd, excludeNullOverlay);

                    if (overlay != null)
                    {
                        //setting initial overlay mode, to follow configured app start mode if App.StartupMode not default.
                        //because oveflay creation takes time, if hidden becomes visible, overlay would be created in default idle mode, cut off the time gap. 
                        overlay.SetOverlayMode(this.m_overlayStartMode); // assumed to be in overlay mode on.      

                        ToolbarState toolbarState = App.defaultToolbarState;
                        // Video-surface hiding applies only while the default toolbar state is
                        // Unknown. An explicit default state still applies to Office overlays only
                        // when video hiding does not trigger.
                        if (toolbarState == ToolbarState.Unknown && SettingsHelper.HideToolbarsForVideo())
                        {
                            // Windows 7 + DXGI surface (e.g. Netflix, YouTube)
                            toolbarState = ToolbarState.Hidden;
                        }
                        else if (overlay is OfficeOverlay)
                        {
                            toolbarState = ToolbarState.Hidden;
                        }
                        overlay.SetToolbarState(toolbarState);
                        overlay.Show();
                        // Office and default overlays subscribe to pen-up events here.
                        // CloseOverlay must unsubscribe the same handlers, otherwise the connector
                        // keeps closed overlays alive and calls them.
                        if (overlay is OfficeOverlay)
                        {
                            _connectorInstance.PenUpStateChange += new PenUpStateChangedForBoard((overlay as OfficeOverlay).PenUpStateChange);
                            _connectorInstance.Pen2UpStateChange += new Pen2UpStateChangedForBoard((overlay as OfficeOverlay).Pen2UpStateChange);
                            // An add-in may have registered before its window's overlay existed.
                            // registeredAddins carries that state over to the new overlay.
                            if (registeredAddins.Contains(hWnd))
                            {
                                (overlay as OfficeOverlay).AddInIsActive = true;
                            }
                            (overlay as SMARTInkDefaultOverlay.SMARTDefaultOverlay).ExitAppAsked += new AskExitAppHandler(SMARTInkController_ExitAppAsked);
                        }
                        else if (overlay is SMARTInkDefaultOverlay.SMARTDefaultOverlay)
                        {
                            _connectorInstance.PenUpStateChange += new PenUpStateChangedForBoard((overlay as SMARTInkDefaultOverlay.SMARTDefaultOverlay).PenUpStateChange);
                            _connectorInstance.Pen2UpStateChange += new Pen2UpStateChangedForBoard((overlay as SMARTInkDefaultOverlay.SMARTDefaultOverlay).Pen2UpStateChange);
                            (overlay as SMARTInkDefaultOverlay.SMARTDefaultOverlay).ExitAppAsked += new AskExitAppHandler(SMARTInkController_ExitAppAsked);
                        }
                        lock (m_overlays) m_overlays[hWnd] = overlay;

                        if (_showChangingLink)
                        {
                            overlay.ShowSMARTInkIsChangingLink();
                        }

                        // Only one overlay at a time shows the bubble. The rest wait in the queue
                        // until the current one reports back through CheckBubbleLoadedQueue.
                        if (_shouldShowBubble && !_hasShownSMARTInkIsChangingBubble)
                        {
                            _bubbleOverlayQueue.Enqueue(overlay);
                            if (!_waitingForLoadedEvent)
                                CheckBubbleLoadedQueue();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException("SMARTInkController:CreateOverlayForWindow", e);
                throw;
            }
            finally
            {
                // The handle is released whatever happened here, also when the controller returns
                // null, creation throws or another request created the overlay first, so a later
                // pass may try again.
                lock (m_overlays) addingWindows.Remove(hWnd);
            }
        }

        private void CheckBubbleLoadedQueue(bool visible = false)
        {
            // A true callback means a bubble became visible. The queue is then dropped and the
            // static flag stops any further bubbles for the process lifetime. A false callback
            // moves on to the next queued overlay.
            if (visible)
            {
                _hasShownSMARTInkIsChangingBubble = true;
                _bubbleOverlayQueue.Clear();
                return;
            }
            IOverlay overlay = null;
            if (_bubbleOverlayQueue.Count > 0)
                overlay = _bubbleOverlayQueue.Dequeue();
            if (overlay != null)
            {
                _waitingForLoadedEvent = true;
                overlay.ShowSMARTInkIsChangingBubble(CheckBubbleLoadedQueue);
            }
            else
            {
                _waitingForLoadedEvent = false;
            }
        }
        #region   sb sdk Event handler      
        internal void SMARTInkController_ExitAppAsked()
        {
            if (m_enumerator!=null)
                m_enumerator.DoShutdown();
        }
        #endregion

        /// <summary>
        /// Calls the Close() method on an overlay.
        /// This method should only be called from the UI thread.
        /// </summary>
        /// <param name="overlay"></param>
        private void CloseOverlay(IOverlay overlay)
        {
            try
            {
                if (overlay != null)
                {
                    // if we're talking to an office overlay, remove the wm_penup / wm_pen2up listeners
                    if (overlay is OfficeOverlay)
                    {
                        _connectorInstance.PenUpStateChange -= new PenUpStateChangedForBoard((overlay as OfficeOverlay).PenUpStateChange);
                        _connectorInstance.Pen2UpStateChange -= new Pen2UpStateChangedForBoard((overlay as OfficeOverlay).Pen2UpStateChange);
                    }
                    else if (overlay is SMARTInkDefaultOverlay.SMARTDefaultOverlay)
                    {
                        _connectorInstance.PenUpStateChange -= new PenUpStateChangedForBoard((overlay as SMARTInkDefaultOverlay.SMARTDefaultOverlay).PenUpStateChange);
                        _connectorInstance.Pen2UpStateChange -= new Pen2UpStateChangedForBoard((overlay as SMARTInkDefaultOverlay.SMARTDefaultOverlay).Pen2UpStateChange);
                    }

                    // close the overlay object
                    overlay.Close();
                }
            }
            catch (Exception e)
            {
                Logger.LogException("SMARTInkController:CloseOverlay", e);
                throw;
            }
        }

        #endregion

        #region Registry and system events

        private void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            if (e.Reason == SessionEndReasons.Logoff)
                Logger.Log(LogLevel.INFO, "SMARTInkController:SystemEvents_SessionEnding", "System is logging off so removing SMARTInkUserAppSettingsHKCUKey");
            else if (e.Reason == SessionEndReasons.SystemShutdown)
                Logger.Log(LogLevel.INFO, "SMARTInkController:SystemEvents_SessionEnding", "System is shutting down so removing SMARTInkUserAppSettingsHKCUKey");
            try
            {
                // Per-user app settings are removed on logoff or shutdown. A missing key is not an
                // error, and other failures are only logged.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\SMART Technologies\SMART Ink\UserAppSettings", false);
            }
            catch (Exception ex)
            {
                Logger.LogException("SMARTInkController:SystemEvents_SessionEnding", ex);
            }
        }

        #endregion

        #region Interface methods
        
        public void SetToolBarState(ToolbarState state)
        {
            foreach (IOverlay overlay in m_overlays.Values)
            {
                overlay.SetToolbarState(state);
            }
        }

        public void SetAllOverlayModes(OverlayMode mode)
        {
            // The mode is stored so that overlays created later start in it too.
            this.m_overlayStartMode = mode; // we need to remember post-window-restart setting at launch

            if (mode == OverlayMode.OverlayModeExitApp)
            {
                Close();
                bEnumeratorNeedsInitialization = true;
                if (m_fOnEnumerationStateChanged != null)
                {
                    m_fOnEnumerationStateChanged(false);
                }
                if (this.DesktopOverlay != null)
                    this.DesktopOverlay.CloseAllNotes();
            }
            else
            {
                foreach (IOverlay overlay in m_overlays.Values)
                {
                    overlay.SetOverlayMode(mode);
                }
                if (this.DesktopOverlay != null)
                    this.DesktopOverlay.SetOverlayModeForNotes(mode);



            }
        }

        public InkTool GetToolForPointerId(int pointerId)
        {
            return this._connectorInstance.GetToolForPointerId(pointerId);
        }

        public InputType GetInputTypeForPointerId(int pointerId)
        {
            return this._connectorInstance.GetInputTypeForPointerId(pointerId);
        }

        public void SetSBSDKTool(InputType inputType, ToolType tool, int width = 0, PenColor color = PenColor.Unknown, bool isHighlighter = false)
        {
            this._connectorInstance.SetSBSDKTool(inputType, tool, width, color, isHighlighter);
        }

        public InkTool GetToolForBoardId(int boardId, InputType type = InputType.PenOrFinger)
        {
            return _connectorInstance.GetToolForBoardId(boardId, type);
        }
        public bool HasNonCursorToolUp(int boardId)
        {
            return _connectorInstance.HasNonCursorToolUp(boardId);
        }
        public int GetBoardIdFromPointerId(int pointerId)
        {
            return _connectorInstance.GetBoardIdFromPointerId(pointerId);
        }
        public bool PenOutOfTray(int boardId)
        {
            return _connectorInstance.PenOutOfTray(boardId);
        }

        public bool SupportsTouchInput(int boardNum)
        {
            return _connectorInstance.SupportsTouchInput(boardNum);
        }

        public bool SupportsTouchRecognition(int boardNum)
        {
            return _connectorInstance.SupportsTouchRecognition(boardNum);
        }
        public bool SupportsPenId(int boardNum)
        {
            return _connectorInstance.SupportsPenId(boardNum);
        }

        public bool GetAssignedToolsForBoard(int boardId, out InkTool penTool, out InkTool fingerTool, out InkTool mouseTool, out InkTool eraserTool)
        {
            return _connectorInstance.GetAssignedToolsForBoard(boardId, out penTool, out fingerTool, out mouseTool, out eraserTool);
        }

        public bool GetSecondPenTool(int boardId, out InkTool penTool2)
        {
            return _connectorInstance.GetSecondPenTool(boardId, out penTool2);
        }

        #region Calibration event handling and triggering

        private void SMARTInkController_OnToolChange(int boardId, int pointerId, InkTool tool, params InputType[] inputTypes)
        {
            // Pass the event out to the Suite host.
            if (m_fOnToolChange != null)
            {
                m_fOnToolChange(boardId, pointerId, tool, inputTypes);
            }
        }

        private void SMARTInkController_BoardNumberChanged()
        {
            // Board changes are marshalled to the UI thread before the enumerator check and the
            // listeners run.
            MainThreadInvoker.BeginInvoke(new Action(HandleBoardNumberChange));
        }

        private void HandleBoardNumberChange()
        {
            try
            {
                // check the startup state.
                this.CheckToStartWindowEnumerator();

                // pass the event out to 3rd parties.
                if (m_fOnBoardNumberChanged != null)
                {
                    m_fOnBoardNumberChanged();
                }
            }
            catch (Exception e)
            {
                Logger.LogException("SMARTInkController:HandleBoardNumberChange", e);
                throw;
            }

        }

        private void SMARTInkController_CalligraphicInkChanged(bool isCalligraphic)
        {
            MainThreadInvoker.BeginInvoke(new Action<bool>(HandleCalligraphicInkChange), isCalligraphic);
        }
        private void HandleCalligraphicInkChange(bool isCalligraphic)
        {
            try
            {
                if (m_fOnCalligraphicInkChanged != null)
                    m_fOnCalligraphicInkChanged(isCalligraphic);
            }
            catch (Exception e)
            {
                Logger.LogException("SMARTInkController:HandleCalligraphicInkChange", e);
                throw;
            }
        }
        /// <summary>
        /// Gets the setting value for calligraphic ink from the drivers.
        /// </summary>
        public bool GetBoardDriversCalligraphicInkSetting()
        {
            // Without a connector, calligraphic ink reads as off.
            if (_connectorInstance == null) return false;
            return _connectorInstance.GetBoardDriversCalligraphicInkSetting();
        }

        #endregion

        #endregion

        #region InkPipeComms event handlers

        /// <summary>
        /// Clears the ink on the overlay window with the given HWND
        /// </summary>
        internal void ClearInkOnWindow(IntPtr hWnd)
        {
            if (m_overlays.ContainsKey(hWnd))
            {
                IOverlay overlay = m_overlays[hWnd]; 
                overlay.ClearInk();
            }
        }
        /// <summary>
        /// Logs a request to clear the ink related to app in the given process
        /// </summary>
        internal void ClearInkOnProcess(int processId)
        {
            Logger.Log(LogLevel.INFO, "SMARTInkController:ClearInkOnProcess", "Processs given is {0}", processId);
        }
        /// <summary>
        /// Indicates whether the window in a given Hwnd has visible or only cleared ink on it
        /// </summary>
        /// <param name="hWnd"></param>
        /// <returns>Using Visible</returns>
        internal bool IsWindowInked(IntPtr hWnd)
        {
            if (m_overlays.ContainsKey(hWnd))
            {
                IOverlay overlay = m_overlays[hWnd];
                return overlay.HasVisibleInk();
            }
            else
                return false; // Overlay does not exist
        }
        
        /// <summary>
        /// App Api way to force the creationof an overlay for a given handle. If forecreate is true, an overlay will be attempted even 
        /// though the desired window is not included in the enumerated window list.
        /// 
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="forceCreate"></param>
        /// <returns></returns>
        internal IntPtr FindOverlayRequest(IntPtr hWnd, bool forceCreate)
        {
            if (m_overlays.ContainsKey(hWnd))
            {
                IOverlay overlay = m_overlays[hWnd];
                if (!(overlay is NullOverlay))
                {  // Not our usual pseudo-overlay
                    return hWnd;
                }
            }
            // Forced creation is only allowed once the enumerator is running, because the
            // protection list is only aged out during enumeration passes.
            if (forceCreate && this.EnumeratingWindows)
            {
                WindowEvaluationState state = new WindowEvaluationState();
                state.hWnd = hWnd;
                // The protection keeps the new overlay from being removed on the next pass before
                // the enumerator lists the window.
                state.SetSafeFromRemoval(500L);
                bool bAcquiredValidLock = false;
                try
                {
                    //m_safeFromDeletionWindowList is modified by RemoveOverlaysForApplicationsDeparted too
                    Monitor.Enter(m_safeFromDeletionWindowList, ref bAcquiredValidLock);
                    m_safeFromDeletionWindowList.Add(state);
                }
                finally
                {
                    if (bAcquiredValidLock)
                    {
                        Monitor.Exit(m_safeFromDeletionWindowList);
                    }
                }

                // Client has been responsible in validating sub windows to send us
                m_enumerator.acceptWindow(hWnd); //  windows not yet in the enumerator list will be able to create an overlay

                // This uses Invoke rather than BeginInvoke, so the overlay exists, or creation has
                // failed, before the dictionary is checked below.
                MainThreadInvoker.Invoke(new CreateOverlayDelegate(CreateOverlayForWindow), hWnd, true);
                if (m_overlays.ContainsKey(hWnd))
                {
                    IOverlay overlay = m_overlays[hWnd];
                    if (!(overlay is NullOverlay))
                    {  // Not our usual pseudo-overlay
                        return hWnd;
                    }
                }
            }
            // Zero means no usable overlay. A NullOverlay counts as none.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Returns a string consisting of the text recognized from the cursive strokes in a given window and strokes included in the strokeIds list.
        /// Will initiate text conversion only if it wasn't already done by TabTip (already converted when on TabTip white pages)
        /// </summary>
        /// <param name="overlayId"></param>
        /// <param name="strokeIds"></param>
        /// <returns></returns>
        internal string GetTextForStrokes(IntPtr overlayId, List<int> strokeIds)
        {
            string result = null;
            if (m_overlays.ContainsKey(overlayId))
            {
                IOverlay overlay = m_overlays[overlayId];
                if (overlay is SMARTDefaultOverlay)
                {
                    result = (overlay as SMARTDefaultOverlay).GetTextForStrokes(strokeIds);
                }
            }
            return result;
        }

        /// <summary>
        /// Removes the indicated strokes on the window overlay in a given Hwnd
        /// </summary>
        /// <param name="overlayId"></param>
        /// <param name="strokeIds"></param>
        internal void RemoveStrokes(IntPtr overlayId, List<int> strokeIds)
        {
            if (m_overlays.ContainsKey(overlayId))
            {
                IOverlay overlay = m_overlays[overlayId];
                if (overlay is SMARTDefaultOverlay)
                {
                    (overlay as SMARTDefaultOverlay).RemoveStrokes(strokeIds);
                }
            }
        }
        /// <summary>
        /// Gets a overlay of type smartdefaultoverlay instance for working with host
        /// </summary>
        /// <param name="overlayId"></param>
        /// <returns></returns>
        internal SMARTDefaultOverlay GetOverlay(IntPtr overlayId)
        {
            SMARTDefaultOverlay result = null;
            if (m_overlays.ContainsKey(overlayId))
            {
                IOverlay overlay = m_overlays[overlayId];
                if (overlay is SMARTDefaultOverlay)
                {
                    result = overlay as SMARTDefaultOverlay;
                }
            }
            return result;
        }
        #endregion

        #region Methods for overlays to call on the controller
        /// <summary>
        /// Notifies the communications layer that the ink state of an overlay has changed.
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="bHasInk"></param>
        public void OverlayInkStateChanged(IntPtr hWnd, bool bHasInk)
        {
            // Send a message to inkpipe to notify.
            InkPipeComms.GetInstance().SendInkStateUpdate(hWnd, bHasInk);
        }

        /// <summary>
        /// Registers an MS office add-in with the controller.  Inform the overlay that it is actively connected to the add-in.
        /// </summary>
        /// <param name="processId">process ID of the office process with loaded template</param>
        /// <param name="hWnd">Handle of the target window for this add-in</param>
        internal void RegisterAddin(int processId, IntPtr hWnd)
        {
            MainThreadInvoker.BeginInvoke(new Action<int, IntPtr>(DoRegisterAddin), processId, hWnd);
        }
        private void DoRegisterAddin(int processId, IntPtr hWnd)
        {
            try
            {
                if (m_overlays.ContainsKey(hWnd))
                {
                    IOverlay overlay = m_overlays[hWnd];
                    if (overlay is OfficeOverlay)
                    {
                        (overlay as OfficeOverlay).AddInIsActive = true;
                    }
                }
                if (!registeredAddins.Contains(hWnd))
                {
                    registeredAddins.Add(hWnd);
                }
            }
            catch (Exception e)
            {
                Logger.LogException("SMARTInkController:DoRegisterAddin", e);
                throw;
            }
        }
        /// <summary>
        /// Passes a message to the overlay with the given hwnd.
        /// </summary>
        /// <param name="hWnd"></param>
        /// <param name="msgData"></param>
        internal void PassMessage(IntPtr hWnd, Dictionary<string, string> msgData, DateTime timestamp)
        {
            // Only Office overlays process add-in messages. Messages for other overlay types are
            // dropped without being queued.
            if (m_overlays.ContainsKey(hWnd))
            {
                IOverlay overlay = m_overlays[hWnd];
                if (overlay is OfficeOverlay)
                {
                    MainThreadInvoker.BeginInvoke(new Action<OfficeOverlay, Dictionary<string, string>>(ProcessOverlayMessage), overlay as OfficeOverlay, msgData);
                }
            }
            else
            {
                // Messages for windows without an overlay yet are kept. SendPendingMessages
                // delivers them after the next reconcile, but drops any older than 3 seconds.
                _pendingMessages.Add(new PendingCommsMessage(hWnd, msgData, timestamp)); // See if an overlay is coming for this process/window
            }
        }

        /// <summary>
        /// Proceesses the overlay message (posted on UI thread)
        /// </summary>
        /// <param name="overlay"></param>
        /// <param name="msgData"></param>
        private void ProcessOverlayMessage(OfficeOverlay overlay, Dictionary<string, string> msgData)
        {
            try
            {
                overlay.ProcessMessage(msgData);
            }
            catch (Exception e)
            {
                Logger.LogException("SMARTInkController:ProcessOverlayMessage", e);
                throw;
            }
        }

        /// <summary>
        /// Sends a add-in message to an overlay.
        /// </summary>
        /// <param name="m_hWndAttached"></param>
        /// <param name="msgData"></param>
        public void SendAddinMessage(IntPtr m_hWndAttached, Dictionary<String, String> msgData)
        {
            InkPipeComms.GetInstance().SendRegisteredMessage(m_hWndAttached, msgData);
        }
        #endregion
        /// <summary>
        /// Accessor for remote access to overlays related to windows
        /// </summary>
        /// <param name="hWnd"></param>
        /// <returns></returns>
        public IOverlay GetOverlayForWindow(IntPtr hWnd)
        {

            if (m_overlays.ContainsKey(hWnd))
            {
                return m_overlays[hWnd];
            }
            else
                return null;
        }

        /// <summary>
        /// Used when calling the Interface.  This method exposes the internal SBSDK connector object.
        /// </summary>
        /// <returns>SBSDKConnector instance</returns>
        public SBSDKConnector GetSBSDKConnector()
        {
            return _connectorInstance;
        }

        /// <summary>
        /// Used by 3rd parties to set the SBSDK tool.
        /// This method is available if 3rd party consumers cannot get a target to the SBSDK connector object.
        /// </summary>
        /// <param name="boardId"></param>
        /// <param name="inputType"></param>
        /// <param name="tool"></param>
        /// <param name="pointerID"></param>
        /// <param name="width"></param>
        /// <param name="color"></param>
        /// <param name="isHighlighter"></param>
        public void SetSBSDKToolEx(int boardId, InputType inputType, ToolType tool, Int32 pointerID = -1, Int32 width = 0, PenColor color = PenColor.Unknown, Boolean isHighlighter = false)
        {
            _connectorInstance.SetSBSDKToolEx(boardId, inputType, tool, pointerID, width, color, isHighlighter);
        }

        public PrivilegedAccessClient GetPrivilegedAccessClient()
        {
            return PrivilegedAccessClient.StartInstance(false); // no need to mark a board as used to start the privileged client for this purpose.
        }

        internal void UnregisterAddIn(IntPtr hWnd)
        {
            MainThreadInvoker.BeginInvoke(new Action<IntPtr>(DoUnregisterAddIn), hWnd);
        }
        private void DoUnregisterAddIn(IntPtr hWnd)
        {
            try
            {
                if (m_overlays.ContainsKey(hWnd))
                {
                    IOverlay overlay = m_overlays[hWnd];
                    if (overlay is OfficeOverlay)
                    {
                        (overlay as OfficeOverlay).AddInIsActive = false;
                    }
                }
                registeredAddins.Remove(hWnd);
            }
            catch (Exception e)
            {
                Logger.LogException("SMARTInkController:DoUnregisterAddIn", e);
                throw;
            }
        }
        /// <summary>
        /// Update setting updated event, no differentiation of update at setting level
        /// </summary>
        /// <param name="subtype"></param>
        internal void SettingsUpdate(string subtype)
        {
            // StartupMode, ToolbarMode and Shutdown return early and are not forwarded to
            // overlays. ShowForegroundOnly both rechecks the enumerator and is forwarded.
            if (subtype != null && (subtype == "StartupMode" || subtype == "ToolbarMode"))
            {
                this.UpdateStartupMode();
                return;
            }
            if (subtype != null && (subtype == "Shutdown"))
            {
                m_enumerator.DoShutdown();
                return;
            }
            if (subtype != null && (subtype == "ShowForegroundOnly"))
            {
                this.CheckToStartWindowEnumerator();
            }
            if (subtype != null)
            {
                // The update is posted to the UI thread so it runs after the work above, and it
                // reads the current setting value at that time.
                MainThreadInvoker.BeginInvoke(new Action<String>(this.UpdateSetting), subtype); // give the above a chance to complete before process update
            }
        }

        /// <summary>
        /// Passes an updated setting value to the overlays
        /// </summary>
        private void UpdateSetting(string subtype)
        {
            try
            {
                Object value = Settings.GetSettingValue(null, subtype);
                foreach (IOverlay overlay in m_overlays.Values)
                {
                    overlay.SettingUpdated(subtype, value);
                }
                if (this.DesktopOverlay != null)
                    this.DesktopOverlay.SettingUpdated(subtype, value);
            }
            catch (Exception e)
            {
                Logger.LogException("SMARTInkController:UpdateSetting", e);
                throw;
            }
        }

        private void UpdateStartupMode()
        {
            Object oStartupMode = Settings.GetSettingValue(null, Settings.SETTING_START_MODE);
            if (oStartupMode != null && oStartupMode is int)
            {
                try
                {
                    // An integer that is not a valid StartupMode is still cast without error. The
                    // catch only guards the assignment.
                    App.startupMode = (StartupMode)(int)oStartupMode;
                }
                catch (Exception) { }
            }

            // Notify overlays of toolbar state change
            ToolbarState tbState =
                SettingsHelper.GetToolbarStateFromSettings(SMARTInkSBSDKConnector.BoardInfo.GetInstance().HasAttachedBoard(),
                true /* always get the latest from the registry instead of in memory. */);
            App.defaultToolbarState = tbState;
            foreach (IOverlay overlay in m_overlays.Values)
            {
                overlay.SetToolbarState(tbState);
                // When the toolbar is hidden, non-Office overlays also have ink mode turned off.
                // Office overlays keep their mode.
                if (tbState == ToolbarState.Hidden && !(overlay is OfficeOverlay))   // some office 2007-2010 toolbars can never be auto hidden
                {
                    overlay.SetOverlayMode(OverlayMode.OverlayModeOff);
                }
            }
        }
    }
}
