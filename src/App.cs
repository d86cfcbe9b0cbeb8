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
                while (new MainWindow().ShowDialog() == true) { }
                app.Shutdown();
            };
            app.Run();
        }

        /// <summary>
        /// An exception that reaches the dispatcher is written to erros.log and reported by the
        /// open window, and the program stays open.
        /// </summary>
        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            ErrorLog.Write(e.Exception);
            foreach (Window w in Current.Windows)
                if (w is MainWindow main) main.ReportUnexpectedError(e.Exception);
            e.Handled = true;
        }
    }
}
