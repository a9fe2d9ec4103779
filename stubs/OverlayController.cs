// Replacement for the overlay library's factory: it chooses the kind of overlay for a window.
using System;
using SMARTInkBase;
using SMARTInkDefaultOverlay;
using SMARTInkOfficeOverlay;
using SMARTInkWindowTracker;

namespace SMARTInkOverlayBase
{
    /// <summary>
    /// The placeholder for a window that gets no ink.
    /// </summary>
    public class NullOverlay : IOverlay
    {
        public void Show() { }
        public void Hide() { }
        public void Close() { }
        public void SetOverlayMode(OverlayMode mode) { }
        public void SetToolbarState(ToolbarState state) { }
        public void SettingUpdated(string name, object value) { }
        public void OnNBTransparentModeChanged() { }
        public void ShowSMARTInkIsChangingLink() { }
        public void ShowSMARTInkIsChangingBubble(Action<bool> onShown) { }
        public void ClearInk() { }
        public bool HasVisibleInk() { return false; }
    }

    public class OverlayController
    {
        private readonly IRegistry _registry;

        public OverlayController(IRegistry registry)
        {
            _registry = registry;
        }

        /// <summary>
        /// Office windows get an OfficeOverlay, a process whose Enabled setting is 0 a NullOverlay
        /// (unless excludeNullOverlay), every other window a SMARTDefaultOverlay.
        /// </summary>
        public IOverlay CreateOverlayForWindow(IOverlayHelper helper, IntPtr hWnd, bool excludeNullOverlay)
        {
            string processName = DesktopWindows.ProcessName(hWnd);
            if (processName == "POWERPNT" || processName == "WINWORD" || processName == "EXCEL")
            {
                return new OfficeOverlay(helper, hWnd);
            }
            if (processName != null && !excludeNullOverlay &&
                Equals(Settings.GetSettingValue(processName, "Enabled", _registry), 0))
            {
                return new NullOverlay();
            }
            return new SMARTDefaultOverlay(helper, hWnd);
        }
    }
}
