/*
 * Starts the program. Main records whether an /autorun argument was given and runs the WPF
 * application. OnStartup hands the dispatcher's context to MainThreadInvoker before it creates and
 * initialises the controller. OnExit closes the controller.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using SMARTInkBase;
using SMARTInkDefaultOverlay;
using SMARTInkSBSDKConnector;

namespace SMARTInk
{
    /// <summary>
    /// The start of the program: creates the controller on the UI thread and closes it on exit.
    /// </summary>
    public class App : Application
    {
        internal static bool bIsAutoRun = false;
        internal static StartupMode startupMode;
        internal static ToolbarState defaultToolbarState;

        private SMARTInkController _controller;

        [STAThread]
        public static void Main(string[] args)
        {
            bIsAutoRun = args.Any(arg => string.Equals(arg, "/autorun", StringComparison.OrdinalIgnoreCase));
            App app = new App();
            // Closing the last window does not end the program. It runs until Shutdown is called.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            app.Run();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // This must come before anything calls MainThreadInvoker, because until Init runs its
            // context is null and Invoke or BeginInvoke would throw.
            MainThreadInvoker.Init(new DispatcherSynchronizationContext(Dispatcher));
            _controller = new SMARTInkController(new SBSDKConnector());
            _controller.DesktopOverlay = new DesktopOverlayWindow();
            _controller.init();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _controller.Close();
            base.OnExit(e);
        }
    }
}
