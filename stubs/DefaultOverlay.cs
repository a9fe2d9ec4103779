// Stand-in for the ink overlays, which draw ink over an application window, and for the desktop's
// own overlay with its notes: they keep what they are told. AddStroke and AskExitApp are the pen's
// and the toolbar's side, for tests and tries.
using System;
using System.Collections.Generic;
using System.Linq;
using SMARTInkBase;

namespace SMARTInkDefaultOverlay
{
    public delegate void AskExitAppHandler();

    public class SMARTDefaultOverlay : IOverlay
    {
        private readonly IOverlayHelper _helper;
        private readonly IntPtr _hWnd;
        private readonly Dictionary<int, string> _strokes = new Dictionary<int, string>();
        private readonly Dictionary<string, object> _settings = new Dictionary<string, object>();

        public event AskExitAppHandler ExitAppAsked;

        public SMARTDefaultOverlay(IOverlayHelper helper, IntPtr hWnd)
        {
            _helper = helper;
            _hWnd = hWnd;
        }

        public bool IsVisible { get; private set; }
        public bool IsClosed { get; private set; }
        public OverlayMode Mode { get; private set; }
        public ToolbarState Toolbar { get; private set; }
        public bool ShowsChangingLink { get; private set; }
        public bool ShowsChangingBubble { get; private set; }
        public int TransparentModeChanges { get; private set; }
        public bool PenUp { get; private set; }
        public bool Pen2Up { get; private set; }

        public IDictionary<string, object> Settings
        {
            get { return _settings; }
        }

        public void Show()
        {
            IsVisible = true;
        }

        public void Hide()
        {
            IsVisible = false;
        }

        public void Close()
        {
            IsVisible = false;
            IsClosed = true;
        }

        public void SetOverlayMode(OverlayMode mode)
        {
            Mode = mode;
        }

        public void SetToolbarState(ToolbarState state)
        {
            Toolbar = state;
        }

        public void SettingUpdated(string name, object value)
        {
            _settings[name] = value;
        }

        public void OnNBTransparentModeChanged()
        {
            TransparentModeChanges++;
        }

        public void ShowSMARTInkIsChangingLink()
        {
            ShowsChangingLink = true;
        }

        /// <summary>
        /// The bubble shows only on a visible overlay; onShown tells whether it did.
        /// </summary>
        public void ShowSMARTInkIsChangingBubble(Action<bool> onShown)
        {
            ShowsChangingBubble = IsVisible;
            onShown(IsVisible);
        }

        public void ClearInk()
        {
            ChangeStrokes(() => _strokes.Clear());
        }

        public bool HasVisibleInk()
        {
            lock (_strokes)
            {
                return _strokes.Count > 0;
            }
        }

        public void RemoveStrokes(List<int> strokeIds)
        {
            ChangeStrokes(() => strokeIds.ForEach(id => _strokes.Remove(id)));
        }

        public string GetTextForStrokes(List<int> strokeIds)
        {
            lock (_strokes)
            {
                return string.Join(" ", strokeIds.Where(_strokes.ContainsKey).Select(id => _strokes[id]));
            }
        }

        public void PenUpStateChange(int boardId, bool isUp)
        {
            PenUp = isUp;
        }

        public void Pen2UpStateChange(int boardId, bool isUp)
        {
            Pen2Up = isUp;
        }

        /// <summary>
        /// The pen's side: a stroke is drawn and recognised as text.
        /// </summary>
        public void AddStroke(int id, string text)
        {
            ChangeStrokes(() => _strokes[id] = text);
        }

        /// <summary>
        /// The toolbar's side: the user asks to exit.
        /// </summary>
        public void AskExitApp()
        {
            if (ExitAppAsked != null)
            {
                ExitAppAsked();
            }
        }

        /// <summary>
        /// Tells the helper when the overlay goes from no ink to ink or back.
        /// </summary>
        private void ChangeStrokes(Action change)
        {
            bool hadInk, hasInk;
            lock (_strokes)
            {
                hadInk = _strokes.Count > 0;
                change();
                hasInk = _strokes.Count > 0;
            }
            if (hadInk != hasInk)
            {
                _helper.OverlayInkStateChanged(_hWnd, hasInk);
            }
        }
    }

    public class DesktopOverlayWindow
    {
        private readonly Dictionary<string, object> _settings = new Dictionary<string, object>();

        public IDictionary<string, object> Settings
        {
            get { return _settings; }
        }

        public int TransparentModeChanges { get; private set; }
        public int NotesClosings { get; private set; }
        public OverlayMode NotesMode { get; private set; }

        public void SettingUpdated(string name, object value)
        {
            _settings[name] = value;
        }

        public void OnNBTransparentModeChanged()
        {
            TransparentModeChanges++;
        }

        public void CloseAllNotes()
        {
            NotesClosings++;
        }

        public void SetOverlayModeForNotes(OverlayMode mode)
        {
            NotesMode = mode;
        }
    }
}
