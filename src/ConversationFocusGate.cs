using System.Windows;

namespace QuaroNia
{
    /// <summary>
    /// Decides whether the user can be looking at a conversation right now: read receipts are
    /// sent only while one of the app's windows is the active (foreground) window.
    /// </summary>
    public static class ConversationFocusGate
    {
        /// <summary>True when a window of this app is active and not minimized.</summary>
        public static bool ForegroundNow()
        {
            Application app = Application.Current;
            if (app == null) return false;
            foreach (Window w in app.Windows)
            {
                if (w != null && w.IsActive && w.WindowState != WindowState.Minimized) return true;
            }
            return false;
        }
    }
}
