// Replacement for the program's base library (logging, registry settings and shared types),
// which this repository does not hold.
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace SMARTInkBase
{
    public enum LogLevel { DEBUG, INFO }

    public enum ToolbarState { Unknown, Visible, Hidden }

    public enum OverlayMode { OverlayModeOff, OverlayModeDraw, OverlayModeExitApp }

    /// <summary>
    /// The controller only casts a registry int to it.
    /// </summary>
    public enum StartupMode { }

    public static class Logger
    {
        /// <summary>
        /// Writes one line: time, level, source and the formatted message.
        /// </summary>
        public static void Log(LogLevel level, string source, string format, params object[] args)
        {
            Trace.WriteLine(string.Format("{0:O} {1} {2}: {3}", DateTime.Now, level, source, string.Format(format, args)));
        }

        public static void LogException(string source, Exception e)
        {
            Trace.WriteLine(string.Format("{0:O} EXCEPTION {1}: {2}", DateTime.Now, source, e));
        }
    }

    public interface IRegistry
    {
        object GetValue(string keyPath, string valueName);
    }

    /// <summary>
    /// Reads values under HKEY_CURRENT_USER.
    /// </summary>
    public class WindowsRegistry : IRegistry
    {
        public object GetValue(string keyPath, string valueName)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
            {
                return key == null ? null : key.GetValue(valueName);
            }
        }
    }

    public static class Settings
    {
        public const string SETTING_START_MODE = "StartupMode";
        private const string SETTINGS_KEY = @"Software\SMART Technologies\SMART Ink";

        /// <summary>
        /// Reads a setting of the program, or of one application when appName is given; null when absent.
        /// </summary>
        public static object GetSettingValue(string appName, string settingName, IRegistry registry = null)
        {
            string keyPath = string.IsNullOrEmpty(appName) ? SETTINGS_KEY : SETTINGS_KEY + @"\" + appName;
            return (registry ?? new WindowsRegistry()).GetValue(keyPath, settingName);
        }

        public static bool GetSettingsBool(string appName, string settingName)
        {
            object value = GetSettingValue(appName, settingName);
            return value is int && (int)value != 0;
        }
    }

    public static class SettingsHelper
    {
        /// <summary>
        /// The activation check of another product, which is not installed here.
        /// </summary>
        public static bool IsMPPEInstalledAndActivated(bool refresh)
        {
            return false;
        }

        /// <summary>
        /// Toolbars are hidden for video surfaces on Windows 7 only; this replacement looks for no video surface.
        /// </summary>
        public static bool HideToolbarsForVideo()
        {
            OperatingSystem os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version.Major == 6 && os.Version.Minor == 1;
        }

        public static ToolbarState GetToolbarStateFromSettings(bool hasAttachedBoard, bool fromRegistry)
        {
            object value = Settings.GetSettingValue(null, "ToolbarMode");
            if (value is int)
            {
                return (ToolbarState)(int)value;
            }
            return hasAttachedBoard ? ToolbarState.Visible : ToolbarState.Hidden;
        }
    }

    public interface IOverlay
    {
        void Show();
        void Hide();
        void Close();
        void SetOverlayMode(OverlayMode mode);
        void SetToolbarState(ToolbarState state);
        void SettingUpdated(string name, object value);
        void OnNBTransparentModeChanged();
        void ShowSMARTInkIsChangingLink();
        void ShowSMARTInkIsChangingBubble(Action<bool> onShown);
        void ClearInk();
        bool HasVisibleInk();
    }

    /// <summary>
    /// The controller method that overlays call.
    /// </summary>
    public interface IOverlayHelper
    {
        void OverlayInkStateChanged(IntPtr hWnd, bool bHasInk);
    }
}

namespace SMARTInkBase.SBSDK
{
    public enum InputType { PenOrFinger, Pen, Finger, Mouse, Eraser }

    public enum ToolType { Cursor, Pen }

    public enum PenColor { Unknown }

    public class InkTool
    {
        public ToolType Type { get; set; }
        public int Width { get; set; }
        public PenColor Color { get; set; }
        public bool IsHighlighter { get; set; }
    }
}
