using System;
using System.Reflection;
using System.Windows;

namespace QuaroNia
{
    /// <summary>
    /// Speech for moments when the app is in the background: a screen reader does not read the
    /// live regions of a window that is not active, so the text is spoken through the Windows
    /// SAPI voice instead.
    /// </summary>
    public static class Voiceover
    {
        private static object _voice;

        /// <summary>Speaks the text when none of the app's windows is active. In the foreground the
        /// screen reader already reads the window's announcements, so nothing more is spoken.</summary>
        public static void SpeakBackground(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            var app = Application.Current;
            if (app != null)
                foreach (Window w in app.Windows)
                    if (w.IsActive) return;
            try
            {
                if (_voice == null)
                {
                    Type t = Type.GetTypeFromProgID("SAPI.SpVoice");
                    if (t != null) _voice = Activator.CreateInstance(t);
                }
                // 3 = SVSFlagsAsync | SVSFPurgeBeforeSpeak: speak now, without waiting.
                if (_voice != null)
                    _voice.GetType().InvokeMember("Speak", BindingFlags.InvokeMethod, null, _voice, new object[] { text, 3 });
            }
            catch (Exception ex) { ErrorLog.Write(ex); }
        }
    }
}
