using System.Threading.Tasks;

namespace QuaroNia
{
    /// <summary>Short notification sounds played by the audio page of the open main window.</summary>
    public static class AudioNotify
    {
        /// <summary>The output device selected in the sound settings now, or "" when unknown.</summary>
        public static string CurrentSpeakerDevice
        {
            get
            {
                var main = App.OpenMainWindow();
                return main != null ? (main.SelectedOutputDeviceId ?? "") : "";
            }
        }

        /// <summary>
        /// Plays the message sound of the given direction ("out" sent, "in" received) on the given
        /// output device ("" for the page's current one). Without an open main window nothing plays.
        /// </summary>
        public static Task PlayMessageAsync(string direction, string device)
        {
            var main = App.OpenMainWindow();
            if (main == null) return Task.FromResult(0);
            string earcon = direction == "out" ? "msgSent" : "newMsg";
            return main.AudioEngine.PlayEarconOnDeviceAsync(earcon, device);
        }
    }
}
