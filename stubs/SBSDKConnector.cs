// Stand-in for the board device and its SDK connector, which are not here: it keeps the tools that
// it is given for each board, input type and pointer. AttachBoard and ChangeCalligraphicInk are the
// device's side, for tests and tries.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using SMARTInkBase.SBSDK;

namespace SMARTInkSBSDKConnector
{
    public delegate void ToolChangeEventHandler(int boardId, int pointerId, InkTool tool, params InputType[] inputTypes);
    public delegate void BoardNumberChangeHandler();
    public delegate void CalligraphicInkChangeHandler(bool isCalligraphic);
    public delegate void PenUpStateChangedForBoard(int boardId, bool isUp);
    public delegate void Pen2UpStateChangedForBoard(int boardId, bool isUp);

    public class BoardInfo
    {
        private static readonly BoardInfo _instance = new BoardInfo();

        internal readonly List<int> attachedBoards = new List<int>();

        public static BoardInfo GetInstance()
        {
            return _instance;
        }

        public bool HasAttachedBoard()
        {
            lock (attachedBoards)
            {
                return attachedBoards.Count > 0;
            }
        }
    }

    public class SBSDKConnector
    {
        private const string BoardDrivers_Machine_KEY = @"Software\SMART Technologies\SMART Board Drivers\Machine";
        private const string CalligraphicInk_Default = "CalligraphicInkDefault";

        private readonly object _lock = new object();
        private readonly Dictionary<int, Dictionary<InputType, InkTool>> _boardTools = new Dictionary<int, Dictionary<InputType, InkTool>>();
        private readonly Dictionary<int, Tuple<int, InputType, InkTool>> _pointers = new Dictionary<int, Tuple<int, InputType, InkTool>>();

        public event ToolChangeEventHandler OnToolChange;
        public event BoardNumberChangeHandler BoardNumberChanged;
        public event CalligraphicInkChangeHandler CalligraphicInkChanged;
        public event PenUpStateChangedForBoard PenUpStateChange;
        public event Pen2UpStateChangedForBoard Pen2UpStateChange;

        public void SetSBSDKToolEx(int boardId, InputType inputType, ToolType tool, int pointerID = -1, int width = 0, PenColor color = PenColor.Unknown, bool isHighlighter = false)
        {
            InkTool inkTool = new InkTool { Type = tool, Width = width, Color = color, IsHighlighter = isHighlighter };
            lock (_lock)
            {
                if (!_boardTools.ContainsKey(boardId))
                {
                    _boardTools[boardId] = new Dictionary<InputType, InkTool>();
                }
                _boardTools[boardId][inputType] = inkTool;
                if (pointerID != -1)
                {
                    _pointers[pointerID] = Tuple.Create(boardId, inputType, inkTool);
                }
            }
            if (OnToolChange != null)
            {
                OnToolChange(boardId, pointerID, inkTool, inputType);
            }
            if (inputType == InputType.Pen && PenUpStateChange != null)
            {
                PenUpStateChange(boardId, tool != ToolType.Cursor);
            }
        }

        /// <summary>
        /// Sets the tool on every attached board, board 0 when none is.
        /// </summary>
        public void SetSBSDKTool(InputType inputType, ToolType tool, int width, PenColor color, bool isHighlighter)
        {
            foreach (int boardId in AttachedBoards().DefaultIfEmpty(0))
            {
                SetSBSDKToolEx(boardId, inputType, tool, -1, width, color, isHighlighter);
            }
        }

        public InkTool GetToolForPointerId(int pointerId)
        {
            return Pointer(pointerId)?.Item3;
        }

        public InputType GetInputTypeForPointerId(int pointerId)
        {
            return Pointer(pointerId)?.Item2 ?? InputType.PenOrFinger;
        }

        public int GetBoardIdFromPointerId(int pointerId)
        {
            return Pointer(pointerId)?.Item1 ?? -1;
        }

        public InkTool GetToolForBoardId(int boardId, InputType type)
        {
            lock (_lock)
            {
                InkTool tool = null;
                if (_boardTools.ContainsKey(boardId))
                {
                    _boardTools[boardId].TryGetValue(type, out tool);
                }
                return tool;
            }
        }

        public bool GetAssignedToolsForBoard(int boardId, out InkTool penTool, out InkTool fingerTool, out InkTool mouseTool, out InkTool eraserTool)
        {
            penTool = GetToolForBoardId(boardId, InputType.Pen);
            fingerTool = GetToolForBoardId(boardId, InputType.Finger);
            mouseTool = GetToolForBoardId(boardId, InputType.Mouse);
            eraserTool = GetToolForBoardId(boardId, InputType.Eraser);
            return IsAttached(boardId);
        }

        public bool HasNonCursorToolUp(int boardId)
        {
            return HasToolOnBoard(boardId, tool => tool.Type != ToolType.Cursor);
        }

        public bool PenOutOfTray(int boardId)
        {
            return HasToolOnBoard(boardId, tool => tool.Type == ToolType.Pen);
        }

        /// <summary>
        /// These boards have one pen.
        /// </summary>
        public bool GetSecondPenTool(int boardId, out InkTool penTool2)
        {
            penTool2 = null;
            return false;
        }

        public bool SupportsTouchInput(int boardNum)
        {
            return IsAttached(boardNum);
        }

        public bool SupportsTouchRecognition(int boardNum)
        {
            return IsAttached(boardNum);
        }

        public bool SupportsPenId(int boardNum)
        {
            return IsAttached(boardNum);
        }

        public bool GetBoardDriversCalligraphicInkSetting()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(BoardDrivers_Machine_KEY))
            {
                object value = key == null ? null : key.GetValue(CalligraphicInk_Default);
                return value is int && (int)value == 1;
            }
        }

        /// <summary>
        /// Forgets the stored tools and pointers.
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                _boardTools.Clear();
                _pointers.Clear();
            }
            if (BoardNumberChanged != null)
            {
                BoardNumberChanged();
            }
        }

        /// <summary>
        /// The device's side: a board is connected.
        /// </summary>
        public void AttachBoard(int boardId)
        {
            lock (BoardInfo.GetInstance().attachedBoards)
            {
                BoardInfo.GetInstance().attachedBoards.Add(boardId);
            }
            if (BoardNumberChanged != null)
            {
                BoardNumberChanged();
            }
        }

        /// <summary>
        /// The device's side: the drivers' calligraphic ink setting changes.
        /// </summary>
        public void ChangeCalligraphicInk(bool isCalligraphic)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(BoardDrivers_Machine_KEY))
            {
                key.SetValue(CalligraphicInk_Default, isCalligraphic ? 1 : 0);
            }
            if (CalligraphicInkChanged != null)
            {
                CalligraphicInkChanged(isCalligraphic);
            }
        }

        private bool IsAttached(int boardId)
        {
            return AttachedBoards().Contains(boardId);
        }

        private static List<int> AttachedBoards()
        {
            lock (BoardInfo.GetInstance().attachedBoards)
            {
                return BoardInfo.GetInstance().attachedBoards.ToList();
            }
        }

        /// <summary>
        /// The board, input type and tool stored for a pointer id, null when unknown.
        /// </summary>
        private Tuple<int, InputType, InkTool> Pointer(int pointerId)
        {
            lock (_lock)
            {
                Tuple<int, InputType, InkTool> pointer;
                return _pointers.TryGetValue(pointerId, out pointer) ? pointer : null;
            }
        }

        private bool HasToolOnBoard(int boardId, Func<InkTool, bool> match)
        {
            lock (_lock)
            {
                return _boardTools.ContainsKey(boardId) && _boardTools[boardId].Values.Any(match);
            }
        }
    }

    /// <summary>
    /// Stand-in for the client of a privileged board service that is not here.
    /// </summary>
    public class PrivilegedAccessClient
    {
        private static readonly PrivilegedAccessClient _instance = new PrivilegedAccessClient();

        public static PrivilegedAccessClient StartInstance(bool markBoardUsed)
        {
            return _instance;
        }
    }
}
