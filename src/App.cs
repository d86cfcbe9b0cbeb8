using System;
using System.Windows;
using System.Windows.Threading;

namespace QuaroNia
{
    /// <summary>
    /// The WPF application. It shows the main window as a dialog; a window that closes with
    /// DialogResult true (the profile tab's logout) is replaced by a new one at the sign-in view,
    /// and any other close ends the program.
    /// </summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.DispatcherUnhandledException += OnDispatcherUnhandledException;
            app.Startup += delegate
            {
                // A window that fails to open (its error goes to erros.log) ends the program
                // instead of leaving it running with no window.
                try { while (new MainWindow().ShowDialog() == true) { } }
                finally { app.Shutdown(); }
            };
            app.Run();
        }

        /// <summary>The open main window, or null when there is none.</summary>
        internal static MainWindow OpenMainWindow()
        {
            if (Current == null) return null;
            foreach (Window w in Current.Windows)
                if (w is MainWindow main) return main;
            return null;
        }

        /// <summary>True while an incoming call rings in the main window with its banner shown.</summary>
        public static bool IsIncomingCallOpen()
        {
            var main = OpenMainWindow();
            return main != null && main.IncomingCallShowing;
        }

        /// <summary>The audio-device settings of the open main window, or null when there is none.</summary>
        public static AudioPrefs CurrentAudioPrefs
        {
            get
            {
                var main = OpenMainWindow();
                return main != null ? main.CurrentAudioPrefs() : null;
            }
        }

        /// <summary>
        /// An exception that reaches the dispatcher is written to erros.log and reported by the
        /// open window, and the program stays open.
        /// </summary>
        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            ErrorLog.Write(e.Exception);
            OpenMainWindow()?.ReportUnexpectedError(e.Exception);
            e.Handled = true;
        }
    }
}
