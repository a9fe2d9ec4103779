/*
 * Checks the controller's first steps in the run: when window enumeration starts, given the board
 * count, the IgnoreNoBoards setting and autorun, and how the first overlays ask for the changing
 * link and bubble. Both cases use the one controller that Program builds, so what they leave
 * behind carries into later classes, and the finally block undoes the autorun flag, the registry
 * keys and the event handlers.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using SMARTInkBase;
using Xunit;

namespace SMARTInk.Tests
{
    /// <summary>
    /// The program's start, run before every other class: no board is attached and no overlay exists yet.
    /// </summary>
    public class AppStartTests
    {
        [Fact]
        public void EnumerationStartsWithIgnoreNoBoardsOrABoardAndWaitsInAutorun()
        {
            SMARTInkController controller = Program.Controller;
            List<bool> states = new List<bool>();
            int boardNumberChanges = 0;
            SMARTInkController.EnumerationStateChangeHandler onState = states.Add;
            SMARTInkSBSDKConnector.BoardNumberChangeHandler onBoards = () => boardNumberChanges++;
            controller.EnumerationStateChanged += onState;
            controller.BoardNumberChanged += onBoards;
            try
            {
                App.bIsAutoRun = false;
                controller.init();
                Assert.False(controller.EnumeratingWindows);

                Program.WriteSetting(Registry.LocalMachine, "IgnoreNoBoards", 1);
                controller.init();
                Assert.True(controller.EnumeratingWindows);

                // The expected states are true, false, true. The second init starts enumeration
                // and ExitApp stops it. The third init, in autorun, raises no event because
                // enumeration is already off. Attaching board 1 then starts it again and counts
                // one board change.
                controller.SetAllOverlayModes(OverlayMode.OverlayModeExitApp);
                App.bIsAutoRun = true;
                controller.init();
                Assert.False(controller.EnumeratingWindows);

                Program.Connector.AttachBoard(1);
                Assert.True(controller.EnumeratingWindows);
                Assert.Equal(1, boardNumberChanges);
                Assert.Equal(new[] { true, false, true }, states);
            }
            finally
            {
                controller.EnumerationStateChanged -= onState;
                controller.BoardNumberChanged -= onBoards;
                App.bIsAutoRun = false;
                Program.ForgetRegistry();
            }
        }

        [Fact]
        public void FirstOverlayAloneAsksForTheChangingBubbleAndAllShowTheLink()
        {
            // Name order runs this case after the enumeration case, which opens no window, so
            // first is the run's first overlay, and only it is expected to ask for the bubble.
            var first = Program.OpenWindow(0x101, "notepad");
            var second = Program.OpenWindow(0x102, "notepad");

            Assert.True(first.ShowsChangingLink && second.ShowsChangingLink);
            Assert.True(first.ShowsChangingBubble);
            Assert.False(second.ShowsChangingBubble);
        }
    }
}
