using System;
using System.IO;

namespace QuaroNia
{
    /// <summary>
    /// The local log of calls and live events, chamadas.log in the data folder: one line an
    /// event with the time and its kind. The file starts over past 1 MB.
    /// </summary>
    internal static class LiveLog
    {
        private static readonly object Gate = new object();

        public static void Write(string kind, string text)
        {
            try
            {
                lock (Gate)
                {
                    string path = Path.Combine(UserPrefs.DataDir, "chamadas.log");
                    var info = new FileInfo(path);
                    if (info.Exists && info.Length > 1048576) File.Delete(path);
                    File.AppendAllText(path, string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}: {2}{3}",
                        DateTime.Now, kind ?? "live", (text ?? "").Replace("\r", " ").Replace("\n", " "), Environment.NewLine));
                }
            }
            catch (Exception ex) { ErrorLog.Write(ex); }
        }
    }
}
