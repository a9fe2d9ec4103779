/*
 * Runs a named pipe server on a background thread. Listen creates a fresh server instance for each
 * connection, and each connected client gets its own thread, which reads lines, splits them into
 * fields and dispatches them to the controller by their Msg value. Replies to queries go back only
 * to the client that asked. InkState and RemoveOverlay lines go to every client, and registered
 * messages go to the clients whose AddinHwnd matches. The client list is shared by the listener,
 * the reader threads and the senders, so every use of it here takes its lock, and senders loop
 * over a copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using SMARTInkBase;

namespace SMARTInk
{
    /// <summary>
    /// The comms pipe: a named pipe server, InkPipe, that carries the requests of add-ins and other
    /// programs to the controller, and the controller's messages back. A message is one line of
    /// key=value fields separated by tabs; Msg names it, handles are decimal, booleans True/False,
    /// stroke ids comma-separated.
    /// </summary>
    public class InkPipeComms
    {
        private const string PIPE_NAME = "InkPipe";

        /// <summary>
        /// Set by Init. GetInstance returns null until then.
        /// </summary>
        private static InkPipeComms _instance;

        private readonly SMARTInkController _controller;
        /// <summary>
        /// Guarded by locking on the list itself.
        /// </summary>
        private readonly List<PipeClient> _clients = new List<PipeClient>();

        private InkPipeComms(SMARTInkController controller)
        {
            _controller = controller;
        }

        /// <summary>
        /// Creates the one instance and starts the pipe server, which takes any number of clients.
        /// </summary>
        public static void Init(SMARTInkController controller)
        {
            _instance = new InkPipeComms(controller);
            // Listen blocks in WaitForConnection, so it gets its own thread. As a background
            // thread it does not keep the process alive at exit.
            new Thread(_instance.Listen) { IsBackground = true, Name = "InkPipe" }.Start();
        }

        public static InkPipeComms GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// Tells every client that the ink state of a window changed.
        /// </summary>
        public void SendInkStateUpdate(IntPtr hWnd, bool bHasInk)
        {
            // A handle of 0x1A2B with ink gives the line Msg=InkState, HWND=6699, HasInk=True,
            // with tabs between the fields.
            SendToAll(Format("Msg", "InkState", "HWND", hWnd.ToInt64().ToString(), "HasInk", bHasInk.ToString()));
        }

        /// <summary>
        /// Sends a message to the add-in that registered for the window.
        /// </summary>
        public void SendRegisteredMessage(IntPtr hWnd, Dictionary<string, string> msgData)
        {
            // Copies the caller's dictionary so that adding HWND leaves it unchanged. An HWND key
            // already in it is overwritten.
            Dictionary<string, string> fields = new Dictionary<string, string>(msgData);
            fields["HWND"] = hWnd.ToInt64().ToString();
            string line = string.Join("\t", fields.Select(field => field.Key + "=" + field.Value));
            // Only clients that sent RegisterAddin for this window match. Clients that never
            // registered keep AddinHwnd at IntPtr.Zero, so a zero hWnd reaches them.
            foreach (PipeClient client in Clients().Where(client => client.AddinHwnd == hWnd))
            {
                client.Send(line);
            }
        }

        /// <summary>
        /// Tells every client that the overlays are gone.
        /// </summary>
        public void ForceRemoveOverlay()
        {
            SendToAll(Format("Msg", "RemoveOverlay"));
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    // A new server instance is made for each connection, up to the system's
                    // maximum count, so another client can connect while earlier ones are still
                    // being served.
                    NamedPipeServerStream pipe = new NamedPipeServerStream(PIPE_NAME, PipeDirection.InOut,
                        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    pipe.WaitForConnection();
                    PipeClient client = new PipeClient(pipe);
                    lock (_clients)
                    {
                        // The client is listed before its reader thread starts, so broadcasts sent
                        // after that moment reach it.
                        _clients.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true, Name = "InkPipe client" }.Start();
                }
            }
            catch (Exception e)
            {
                // Any failure here, such as failing to create the pipe, ends the accept loop.
                // Clients already connected are still served, but no new ones are accepted.
                Logger.LogException("InkPipeComms:Listen", e);
            }
        }

        private void Serve(PipeClient client)
        {
            try
            {
                string line;
                // ReadLine returns null when the client closes its end, which ends the loop.
                while ((line = client.Reader.ReadLine()) != null)
                {
                    try
                    {
                        HandleMessage(client, line);
                    }
                    catch (Exception e)
                    {
                        // A line without the fields it needs is dropped; the client stays connected.
                        Logger.LogException("InkPipeComms:HandleMessage " + line, e);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException("InkPipeComms:Serve", e);
            }
            finally
            {
                // The client is removed in finally, however the loop ended, so later broadcasts
                // skip its pipe.
                lock (_clients)
                {
                    _clients.Remove(client);
                }
                client.Pipe.Dispose();
            }
        }

        private void HandleMessage(PipeClient client, string line)
        {
            // Each tab-separated field is split only at its first '=', so a value may contain '='.
            // A field with no '=' gets an empty value. For example, "Msg=ClearInk" and "HWND=42"
            // give Msg=ClearInk and HWND=42. A repeated key makes ToDictionary throw, and Serve
            // then logs and drops the line.
            Dictionary<string, string> fields = line.Split('\t').Select(field => field.Split(new[] { '=' }, 2))
                .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : string.Empty);
            // These parse only when called, so a missing or non-numeric HWND or Strokes field
            // throws only for the kinds that use it. For example, Strokes=3,,7, gives [3, 7],
            // because empty entries are skipped.
            IntPtr Window() => new IntPtr(long.Parse(fields["HWND"]));
            List<int> Strokes() => fields["Strokes"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();

            // A line without Msg throws KeyNotFoundException here and is dropped by Serve.
            switch (fields["Msg"])
            {
                case "RegisterAddin":
                    // ProcessId and HWND are both parsed before AddinHwnd is set, so a bad value
                    // leaves the client's registration unchanged.
                    int processId = int.Parse(fields["ProcessId"]);
                    client.AddinHwnd = Window();
                    _controller.RegisterAddin(processId, client.AddinHwnd);
                    break;
                case "UnregisterAddin":
                    _controller.UnregisterAddIn(Window());
                    break;
                case "AddinMessage":
                    IntPtr hWnd = Window();
                    // The controller gets only the add-in's own fields.
                    fields.Remove("Msg");
                    fields.Remove("HWND");
                    _controller.PassMessage(hWnd, fields, DateTime.Now);
                    break;
                case "ClearInk":
                    _controller.ClearInkOnWindow(Window());
                    break;
                case "ClearInkOnProcess":
                    _controller.ClearInkOnProcess(int.Parse(fields["ProcessId"]));
                    break;
                case "IsWindowInked":
                    // The reply echoes the HWND text exactly as received, not the parsed value.
                    client.Send(Format("Msg", "IsWindowInked", "HWND", fields["HWND"], "Inked", _controller.IsWindowInked(Window()).ToString()));
                    break;
                case "FindOverlay":
                    IntPtr overlay = _controller.FindOverlayRequest(Window(), bool.Parse(fields["ForceCreate"]));
                    client.Send(Format("Msg", "FindOverlay", "HWND", fields["HWND"], "Overlay", overlay.ToInt64().ToString()));
                    break;
                case "GetTextForStrokes":
                    string text = _controller.GetTextForStrokes(Window(), Strokes());
                    // A null text is sent as an empty Text field.
                    client.Send(Format("Msg", "GetTextForStrokes", "HWND", fields["HWND"], "Text", text ?? string.Empty));
                    break;
                case "RemoveStrokes":
                    _controller.RemoveStrokes(Window(), Strokes());
                    break;
                case "SettingsUpdate":
                    _controller.SettingsUpdate(fields["Setting"]);
                    break;
                default:
                    Logger.Log(LogLevel.INFO, "InkPipeComms", "Dropped a message of unknown kind: {0}", line);
                    break;
            }
        }

        /// <summary>
        /// Takes keys and values in turn, so callers pass an even count. ("Msg", "RemoveOverlay",
        /// "HWND", "5") gives Msg=RemoveOverlay and HWND=5, joined by a tab.
        /// </summary>
        private static string Format(params string[] keysAndValues)
        {
            StringBuilder line = new StringBuilder();
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                line.Append(i == 0 ? "" : "\t").Append(keysAndValues[i]).Append('=').Append(keysAndValues[i + 1]);
            }
            return line.ToString();
        }

        /// <summary>
        /// Copies the list under the lock, so writing to the pipes happens outside it, and clients
        /// may connect or leave meanwhile.
        /// </summary>
        private List<PipeClient> Clients()
        {
            lock (_clients)
            {
                return _clients.ToList();
            }
        }

        private void SendToAll(string line)
        {
            // One failing client does not stop the rest, because Send catches its own exceptions.
            foreach (PipeClient client in Clients())
            {
                client.Send(line);
            }
        }

        /// <summary>
        /// One connected client: its pipe, a reader used only by its Serve thread, and a writer
        /// shared by every thread that sends to it.
        /// </summary>
        private class PipeClient
        {
            private readonly StreamWriter _writer;

            public readonly NamedPipeServerStream Pipe;
            public readonly StreamReader Reader;

            /// <summary>
            /// The window whose add-in this client is.
            /// </summary>
            public IntPtr AddinHwnd;

            public PipeClient(NamedPipeServerStream pipe)
            {
                Pipe = pipe;
                Reader = new StreamReader(pipe, new UTF8Encoding(false));
                // UTF8Encoding(false) writes no byte-order mark, so the first line starts directly
                // with its first key. AutoFlush pushes each line out at once instead of holding it
                // in the writer's buffer.
                _writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
            }

            public void Send(string line)
            {
                try
                {
                    // Several threads may send to one client at the same time, and the lock keeps
                    // their lines from interleaving.
                    lock (_writer)
                    {
                        _writer.WriteLine(line);
                    }
                }
                catch (Exception e)
                {
                    // A failed write is logged and ignored. The client leaves the list only when
                    // its Serve thread ends.
                    Logger.LogException("InkPipeComms:Send", e);
                }
            }
        }
    }
}
