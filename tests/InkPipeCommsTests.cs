/*
 * Talks to the controller through the InkPipe named pipe, as add-ins and other clients do, using
 * lines of tab-separated Key=Value fields. Window handles travel in decimal, so window 0x401 is
 * HWND=1025. Lines sent with Send get no reply, so a Request is sent after them and its reply is
 * awaited before any overlay state is checked.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using SMARTInkBase;
using SMARTInkDefaultOverlay;
using SMARTInkOfficeOverlay;
using SMARTInkWindowTracker;
using Xunit;

namespace SMARTInk.Tests
{
    public class InkPipeCommsTests
    {
        private readonly SMARTInkController controller = Program.Controller;

        [Fact]
        public void AddinRegistersGetsItsMessagesAloneAndUnregisters()
        {
            OfficeOverlay office = (OfficeOverlay)Program.OpenWindow(0x401, "POWERPNT");
            using (PipeClient addin = new PipeClient())
            using (PipeClient other = new PipeClient())
            {
                // Only the fields other than Msg and HWND are expected to reach the Office
                // overlay, here Command=NextSlide.
                addin.Send("Msg=RegisterAddin\tProcessId=42\tHWND=1025");
                addin.Send("Msg=AddinMessage\tHWND=1025\tCommand=NextSlide");
                addin.Request("Msg=IsWindowInked\tHWND=1025");
                Assert.True(office.AddInIsActive);
                Assert.Equal(new Dictionary<string, string> { { "Command", "NextSlide" } }, Assert.Single(office.Messages));

                // The controller's message is expected on the registered add-in's connection with
                // HWND=1025 added. The other client's next line is the reply to its own request,
                // which shows the message was not sent to it.
                controller.SendAddinMessage(new IntPtr(0x401), new Dictionary<string, string> { { "Msg", "SlideShow" } });
                Assert.Equal(new Dictionary<string, string> { { "Msg", "SlideShow" }, { "HWND", "1025" } }, addin.Receive());
                Assert.Equal("IsWindowInked", other.Request("Msg=IsWindowInked\tHWND=1025")["Msg"]);

                addin.Send("Msg=UnregisterAddin\tHWND=1025");
                addin.Request("Msg=IsWindowInked\tHWND=1025");
                Assert.False(office.AddInIsActive);
            }
        }

        [Fact]
        public void FindOverlayCreatesOverlaysOnRequestOnly()
        {
            Program.EnsureEnumerating();
            // These windows are opened on the desktop without FindOverlayRequest, so neither has
            // an overlay until a pipe request asks for one.
            DesktopWindows.Open(new IntPtr(0x411), "notepad");
            DesktopWindows.Open(new IntPtr(0x413), "POWERPNT");
            using (PipeClient client = new PipeClient())
            {
                Assert.Equal(new Dictionary<string, string> { { "Msg", "FindOverlay" }, { "HWND", "1041" }, { "Overlay", "1041" } },
                    client.Request("Msg=FindOverlay\tHWND=1041\tForceCreate=True"));
                // 0x412 (1042) was never opened and ForceCreate is False, so the reply carries
                // Overlay=0 and the controller holds no overlay for it afterwards.
                Assert.Equal("0", client.Request("Msg=FindOverlay\tHWND=1042\tForceCreate=False")["Overlay"]);
                Assert.Equal("1043", client.Request("Msg=FindOverlay\tHWND=1043\tForceCreate=True")["Overlay"]);
            }
            SMARTDefaultOverlay overlay = (SMARTDefaultOverlay)controller.GetOverlayForWindow(new IntPtr(0x411));
            Assert.Equal(OverlayMode.OverlayModeDraw, overlay.Mode);
            Assert.Null(controller.GetOverlayForWindow(new IntPtr(0x412)));
            // The POWERPNT window gets an OfficeOverlay, whose toolbar the test expects to be
            // hidden.
            Assert.Equal(ToolbarState.Hidden, Assert.IsType<OfficeOverlay>(controller.GetOverlayForWindow(new IntPtr(0x413))).Toolbar);
        }

        [Fact]
        public void InkRequestsAnswerFromTheStrokesAndInkStateGoesOut()
        {
            SMARTDefaultOverlay overlay = Program.OpenWindow(0x421, "notepad");
            using (PipeClient client = new PipeClient())
            {
                Assert.Equal("False", client.Request("Msg=IsWindowInked\tHWND=1057")["Inked"]);
                overlay.AddStroke(1, "hello");
                overlay.AddStroke(2, "ink");
                overlay.AddStroke(3, "world");
                // Three strokes bring a single InkState line. If each stroke had sent one, the
                // next Request would read an InkState line instead of the IsWindowInked reply, and
                // its Inked field would be missing.
                Assert.Equal(new Dictionary<string, string> { { "Msg", "InkState" }, { "HWND", "1057" }, { "HasInk", "True" } }, client.Receive());

                Assert.Equal("True", client.Request("Msg=IsWindowInked\tHWND=1057")["Inked"]);
                // The texts of the chosen strokes are joined with a space. After strokes 1 and 2
                // are removed, asking for 1,2,3 yields only the third text, world.
                Assert.Equal("hello world", client.Request("Msg=GetTextForStrokes\tHWND=1057\tStrokes=1,3")["Text"]);
                client.Send("Msg=RemoveStrokes\tHWND=1057\tStrokes=1,2");
                Assert.Equal("world", client.Request("Msg=GetTextForStrokes\tHWND=1057\tStrokes=1,2,3")["Text"]);

                client.Send("Msg=ClearInk\tHWND=1057");
                Assert.Equal(new Dictionary<string, string> { { "Msg", "InkState" }, { "HWND", "1057" }, { "HasInk", "False" } }, client.Receive());
                Assert.False(overlay.HasVisibleInk());
            }
        }

        [Fact]
        public void LinesWithAnUnknownMsgOrWithoutTheirFieldsAreDropped()
        {
            using (PipeClient client = new PipeClient())
            {
                // None of these three lines is answered, so the next line read is the
                // IsWindowInked reply. Window 1 was never opened, and it reports False.
                client.Send("Msg=Bogus\tHWND=1");
                client.Send("Msg=IsWindowInked");
                client.Send("no fields");
                Assert.Equal("False", client.Request("Msg=IsWindowInked\tHWND=1")["Inked"]);
            }
        }

        [Fact]
        public void SettingsUpdateReachesOverlaysAndCloseSendsRemoveOverlay()
        {
            SMARTDefaultOverlay overlay = Program.OpenWindow(0x431, "notepad");
            using (PipeClient client = new PipeClient())
            {
                try
                {
                    Program.WriteSetting(Registry.CurrentUser, "PenWidth", 5);
                    // 0x431 is HWND=1073. The request after the update waits until PenWidth=5 has
                    // been pushed to the overlay and to the desktop overlay.
                    client.Send("Msg=SettingsUpdate\tSetting=PenWidth");
                    client.Request("Msg=IsWindowInked\tHWND=1073");
                    Assert.Equal(5, overlay.Settings["PenWidth"]);
                    Assert.Equal(5, Program.Desktop.Settings["PenWidth"]);
                }
                finally
                {
                    Program.ForgetRegistry();
                }

                // Close is expected to send this client a RemoveOverlay line with no other field.
                controller.Close();
                Assert.Equal(new Dictionary<string, string> { { "Msg", "RemoveOverlay" } }, client.Receive());
            }
        }
    }
}
