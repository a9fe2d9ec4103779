/*
 * Drives the shared controller directly and checks what reaches the connector, the overlays and
 * the desktop overlay: tools per board and pointer, calligraphic ink, transparent notebook
 * monitors, overlay modes and toolbar state, pen-up changes and the ToolbarMode setting. Cases run
 * in name order on the same controller, so counters on the shared desktop overlay are read before
 * acting and compared as differences.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using SMARTInkBase;
using SMARTInkBase.SBSDK;
using SMARTInkDefaultOverlay;
using SMARTInkSBSDKConnector;
using Xunit;

namespace SMARTInk.Tests
{
    public class ControllerTests
    {
        /// <summary>
        /// Program.Controller is static, so although xUnit makes a new ControllerTests for each
        /// case, all cases and the other classes share one controller and its overlays.
        /// </summary>
        private readonly SMARTInkController controller = Program.Controller;

        [Fact]
        public void BoardAndToolCallsReachTheConnectorAndItsEventsComeBack()
        {
            List<InkTool> toolChanges = new List<InkTool>();
            bool? calligraphic = null;
            ToolChangeEventHandler onTool = (boardId, pointerId, tool, inputTypes) =>
            {
                Assert.Equal(new[] { 1, 7 }, new[] { boardId, pointerId });
                Assert.Equal(new[] { InputType.Pen }, inputTypes);
                toolChanges.Add(tool);
            };
            CalligraphicInkChangeHandler onCalligraphic = isCalligraphic => calligraphic = isCalligraphic;
            controller.OnToolChange += onTool;
            controller.CalligraphicInkChanged += onCalligraphic;
            try
            {
                // Board 1, pointer 7, width 3. Each lookup below must return the same InkTool
                // instance, whether it is found by pointer id or by board and input type, and only
                // the pen slot of board 1 is filled.
                controller.SetSBSDKToolEx(1, InputType.Pen, ToolType.Pen, 7, 3);

                InkTool tool = controller.GetToolForPointerId(7);
                Assert.Equal(3, tool.Width);
                Assert.Equal(InputType.Pen, controller.GetInputTypeForPointerId(7));
                Assert.Equal(1, controller.GetBoardIdFromPointerId(7));
                Assert.Same(tool, controller.GetToolForBoardId(1, InputType.Pen));
                InkTool pen, finger, mouse, eraser;
                Assert.True(controller.GetAssignedToolsForBoard(1, out pen, out finger, out mouse, out eraser));
                Assert.Same(tool, pen);
                Assert.Null(finger);
                Assert.True(controller.PenOutOfTray(1));
                Assert.Same(tool, Assert.Single(toolChanges));

                Program.Connector.ChangeCalligraphicInk(true);
                Assert.True(calligraphic);
                Assert.True(controller.GetBoardDriversCalligraphicInkSetting());

                // ResetBoardInstance drops the pointer-to-tool mapping that SetSBSDKToolEx made,
                // so pointer 7 no longer yields a tool.
                controller.ResetBoardInstance();
                Assert.Null(controller.GetToolForPointerId(7));
            }
            finally
            {
                controller.OnToolChange -= onTool;
                controller.CalligraphicInkChanged -= onCalligraphic;
                Program.ForgetRegistry();
            }
        }

        [Fact]
        public void InkEnableDropsTheMonitorAndNotifiesEveryOverlay()
        {
            SMARTDefaultOverlay overlay = Program.OpenWindow(0x311, "notepad");
            // The desktop overlay lives for the whole run, so its count is taken here and the test
            // expects exactly one more after InkEnable.
            int desktopChanges = Program.Desktop.TransparentModeChanges;
            IntPtr hMon = new IntPtr(0x65);
            TransparentNBMonitorInfo.GetInstance().AddNBTransparentMonitor(hMon);

            controller.InkEnable(hMon);

            Assert.DoesNotContain(hMon, TransparentNBMonitorInfo.GetInstance().m_monitors);
            Assert.Equal(1, overlay.TransparentModeChanges);
            Assert.Equal(desktopChanges + 1, Program.Desktop.TransparentModeChanges);
        }

        [Fact]
        public void OverlayModesAndToolbarStateReachEveryOverlayAndExitAppClosesThem()
        {
            // Overlays from earlier cases stay open on the shared controller, and the assertions
            // look only at these two.
            SMARTDefaultOverlay[] overlays = { Program.OpenWindow(0x321, "notepad"), Program.OpenWindow(0x322, "WINWORD") };
            int notesClosings = Program.Desktop.NotesClosings;
            List<bool> states = new List<bool>();
            SMARTInkController.EnumerationStateChangeHandler onState = states.Add;
            controller.EnumerationStateChanged += onState;
            try
            {
                controller.SetAllOverlayModes(OverlayMode.OverlayModeOff);
                controller.SetToolBarState(ToolbarState.Visible);
                Assert.All(overlays, overlay => Assert.Equal(OverlayMode.OverlayModeOff, overlay.Mode));
                Assert.All(overlays, overlay => Assert.Equal(ToolbarState.Visible, overlay.Toolbar));
                Assert.Equal(OverlayMode.OverlayModeOff, Program.Desktop.NotesMode);

                // ExitApp is expected to close both overlays, stop enumeration with a single false
                // event and close the desktop overlay's notes once. A later Program.OpenWindow
                // restarts enumeration through EnsureEnumerating, which calls init when
                // EnumeratingWindows is false.
                controller.SetAllOverlayModes(OverlayMode.OverlayModeExitApp);
                Assert.All(overlays, overlay => Assert.True(overlay.IsClosed));
                Assert.False(controller.EnumeratingWindows);
                Assert.Equal(new[] { false }, states);
                Assert.Equal(notesClosings + 1, Program.Desktop.NotesClosings);
            }
            finally
            {
                controller.EnumerationStateChanged -= onState;
            }
        }

        [Fact]
        public void PenUpChangesReachOverlaysUntilClose()
        {
            SMARTDefaultOverlay[] overlays = { Program.OpenWindow(0x331, "notepad"), Program.OpenWindow(0x332, "POWERPNT") };

            Program.Connector.SetSBSDKToolEx(1, InputType.Pen, ToolType.Pen);
            Assert.All(overlays, overlay => Assert.True(overlay.PenUp));

            // The test expects PenUp to stay true after Close, so the Cursor tool sent afterwards
            // must not reach the closed overlays.
            controller.Close();
            Program.Connector.SetSBSDKToolEx(1, InputType.Pen, ToolType.Cursor);
            Assert.All(overlays, overlay => Assert.True(overlay.IsClosed && overlay.PenUp));
        }

        [Fact]
        public void ToolbarModeSettingSetsEveryToolbarAndHiddenTurnsInkOffOutsideOffice()
        {
            SMARTDefaultOverlay office = Program.OpenWindow(0x341, "EXCEL");
            SMARTDefaultOverlay plain = Program.OpenWindow(0x342, "notepad");
            try
            {
                // The stub's GetToolbarStateFromSettings reads this CurrentUser value and casts it
                // to ToolbarState, so SettingsUpdate should hand Hidden to every overlay. The
                // Excel overlay keeps drawing while the notepad one is switched off.
                Program.WriteSetting(Registry.CurrentUser, "ToolbarMode", (int)ToolbarState.Hidden);
                controller.SettingsUpdate("ToolbarMode");

                Assert.Equal(ToolbarState.Hidden, office.Toolbar);
                Assert.Equal(ToolbarState.Hidden, plain.Toolbar);
                Assert.Equal(OverlayMode.OverlayModeDraw, office.Mode);
                Assert.Equal(OverlayMode.OverlayModeOff, plain.Mode);
            }
            finally
            {
                Program.ForgetRegistry();
                // With the value gone, GetToolbarStateFromSettings falls back to Visible when a
                // board is attached and Hidden otherwise, so this SettingsUpdate returns the
                // toolbars to that default for later cases.
                controller.SettingsUpdate("ToolbarMode");
            }
        }
    }
}
