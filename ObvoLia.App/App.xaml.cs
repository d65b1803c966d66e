/*
 * Installs process-wide handlers that append every unhandled exception from the dispatcher, the
 * task scheduler and the AppDomain to a crash log. Dispatcher errors keep the app alive with a
 * warning box, unless the app has already been activated and no window is visible any more, in
 * which case the process exits. It also holds a global named mutex in a static field, exposes a
 * shared catalog engine, and can raise the main window.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObvoLia.App.Services;
using System.Windows;

namespace ObvoLia.App
{
    public partial class App : Application
    {
        private static Mutex? _runningMutex;

        public App()
        {
            // The mutex is opened or created without taking ownership. Keeping it in a static
            // field holds the handle for the life of the process, and any failure to create it is
            // ignored.
            try { _runningMutex = new Mutex(false, @"Global\ObvoLiaRunning"); } catch { }
            // This flag is set on the first activation and is never cleared.
            Activated += (_, _) => _wasShown = true;
            DispatcherUnhandledException += (_, e) =>
            {
                LogCrash("Dispatcher", e.Exception);
                // Once the app has been shown and no window is visible any more, end it; otherwise log
                // it, tell the user, stay alive.
                if (_wasShown && !Application.Current.Windows.OfType<Window>().Any(w => w.IsVisible))
                {
                    e.Handled = true;
                    // Environment.Exit does not return, so this path never reaches the message box
                    // below.
                    Environment.Exit(1);
                }
                MessageBox.Show(
                    "Something failed, the app is still alive, and the details are logged.\n\n" +
                    $"{e.Exception.GetType().Name}: {e.Exception.Message}\n\nlog: {CrashLog}",
                    "ObvoLia caught an error", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Marking the exception handled keeps the dispatcher loop running instead of
                // letting the exception end the app.
                e.Handled = true;
            };
            // SetObserved stops an unobserved task exception from escalating any further once it
            // has been logged.
            TaskScheduler.UnobservedTaskException += (_, e) => { LogCrash("TaskScheduler", e.Exception); e.SetObserved(); };
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                // This event cannot cancel termination, so the exception is only logged. A
                // non-Exception object is logged as null.
                LogCrash("AppDomain(fatal)", e.ExceptionObject as Exception);
            };
        }

        /// <summary>Bring the main window forward: shown, restored if minimized, activated and
        /// focused.</summary>
        public static void BringToFront()
        {
            try
            {
                var w = Current?.MainWindow;
                if (w == null) return;
                if (!w.IsVisible) w.Show();
                if (w.WindowState == WindowState.Minimized) SystemCommands.RestoreWindow(w);
                w.Activate();
                w.Topmost = true;    // Windows will raise; a plain Activate only taskbar-flashes
                w.Topmost = false;
                w.Focus();
            }
            catch (Exception e) { LogCrash("BringToFront", e); }
        }
        public static ICatalogEngine Engine { get; } = new RealEngineAdapter();
        private static readonly string CrashLog = @"C:\ProgramData\ObvoLia\crash.log";
        // Set once the app has been activated.
        private bool _wasShown;

        private static void LogCrash(string channel, Exception? ex)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CrashLog)!);
                // Each entry is stamped with local time and followed by a 70-dash separator. Any
                // I/O failure is swallowed, so logging never throws from inside a handler.
                File.AppendAllText(CrashLog, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {channel}: {ex}\n{new string('-', 70)}\n");
            }
            catch { }
        }
    }
}
