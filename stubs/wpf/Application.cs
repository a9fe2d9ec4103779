// Stand-in for WPF's Application class, so that the tests under Mono, which has no WPF, can load
// the program's App class. No WPF application runs there.
namespace System.Windows
{
    public class Application
    {
        public static Application Current
        {
            get { return null; }
        }

        protected virtual void OnStartup(StartupEventArgs e) { }

        protected virtual void OnExit(ExitEventArgs e) { }
    }

    public class StartupEventArgs : EventArgs { }

    public class ExitEventArgs : EventArgs { }
}
