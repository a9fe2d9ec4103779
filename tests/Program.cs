using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using SMARTInkBase;
using SMARTInkDefaultOverlay;
using SMARTInkSBSDKConnector;
using SMARTInkWindowTracker;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// One controller serves the whole run, as in the program, so the run follows the program's life:
// AppStartTests first, and the cases of a class in the order of their names.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("SMARTInk.Tests.ByName", "SMARTInk.Tests")]
[assembly: TestCaseOrderer("SMARTInk.Tests.ByName", "SMARTInk.Tests")]

namespace SMARTInk.Tests
{
    /// <summary>
    /// Plays App's part: the controller with a new connector and desktop overlay, and a UI
    /// thread's context that runs posted work at once.
    /// </summary>
    internal static class Program
    {
        internal const string SETTINGS_KEY = @"Software\SMART Technologies\SMART Ink";

        internal static readonly SBSDKConnector Connector = new SBSDKConnector();
        internal static readonly DesktopOverlayWindow Desktop = new DesktopOverlayWindow();
        internal static readonly SMARTInkController Controller;

        static Program()
        {
            MainThreadInvoker.Init(new InlineContext());
            Controller = new SMARTInkController(Connector);
            Controller.DesktopOverlay = Desktop;
        }

        /// <summary>
        /// Starts enumeration with a board attached and ink in draw mode, where it is not running.
        /// </summary>
        internal static void EnsureEnumerating()
        {
            if (!BoardInfo.GetInstance().HasAttachedBoard())
            {
                Connector.AttachBoard(1);
            }
            if (!Controller.EnumeratingWindows)
            {
                App.bIsAutoRun = false;
                Controller.init();
            }
            Controller.SetAllOverlayModes(OverlayMode.OverlayModeDraw);
        }

        /// <summary>
        /// Opens a window on the stand-in desktop and has the controller create its overlay.
        /// </summary>
        internal static SMARTDefaultOverlay OpenWindow(long hWnd, string processName)
        {
            EnsureEnumerating();
            DesktopWindows.Open(new IntPtr(hWnd), processName);
            Controller.FindOverlayRequest(new IntPtr(hWnd), true);
            return (SMARTDefaultOverlay)Controller.GetOverlayForWindow(new IntPtr(hWnd));
        }

        internal static void WriteSetting(RegistryKey hive, string name, int value)
        {
            using (RegistryKey key = hive.CreateSubKey(SETTINGS_KEY))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// Removes the keys that the tests wrote.
        /// </summary>
        internal static void ForgetRegistry()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\SMART Technologies", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\SMART Technologies", false);
        }
    }

    internal class InlineContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state)
        {
            d(state);
        }
    }

    /// <summary>
    /// A client of the comms pipe.
    /// </summary>
    internal class PipeClient : IDisposable
    {
        private readonly NamedPipeClientStream _pipe = new NamedPipeClientStream(".", "InkPipe", PipeDirection.InOut);
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;

        public PipeClient()
        {
            _pipe.Connect(5000);
            _reader = new StreamReader(_pipe);
            _writer = new StreamWriter(_pipe) { AutoFlush = true };
        }

        public void Send(string line)
        {
            _writer.WriteLine(line);
        }

        /// <summary>
        /// The fields of the next line that the pipe sends.
        /// </summary>
        public Dictionary<string, string> Receive()
        {
            Task<string> line = _reader.ReadLineAsync();
            Assert.True(line.Wait(5000), "no message within 5 seconds");
            return line.Result.Split('\t').Select(field => field.Split(new[] { '=' }, 2)).ToDictionary(pair => pair[0], pair => pair[1]);
        }

        public Dictionary<string, string> Request(string line)
        {
            Send(line);
            return Receive();
        }

        public void Dispose()
        {
            _pipe.Dispose();
        }
    }

    public class ByName : ITestCollectionOrderer, ITestCaseOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(collection => collection.DisplayName, StringComparer.Ordinal);
        }

        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(testCase => testCase.TestMethod.Method.Name, StringComparer.Ordinal);
        }
    }
}
