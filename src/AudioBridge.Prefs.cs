using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuaroNia
{
    /// <summary>
    /// The sound settings as the settings tab sets them one by one, and the page messages that
    /// carry them. Values stay unset (and are not sent) until the app gives them, so a change of
    /// one setting never sends a default for another.
    /// </summary>
    public partial class AudioBridge
    {
        private bool? _ignoreSilence;
        private bool? _earconsEnabled;
        private int? _earconVolume;
        private int? _bitrate;

        /// <summary>Do not transmit while the user is silent.</summary>
        public bool IgnoreSilence { get { return _ignoreSilence ?? false; } set { _ignoreSilence = value; } }

        /// <summary>Feedback sounds on or off; a change reaches the page at once when it is ready.</summary>
        public bool EarconsEnabled
        {
            get { return _earconsEnabled ?? true; }
            set
            {
                _earconsEnabled = value;
                if (IsReady) SendPrefsFireAndForget();
            }
        }

        /// <summary>Feedback sound volume in percent (0 to 100).</summary>
        public int EarconVolume { get { return _earconVolume ?? 100; } set { _earconVolume = Math.Max(0, Math.Min(100, value)); } }

        /// <summary>Recording bitrate in bits per second.</summary>
        public int Bitrate { get { return _bitrate ?? 128000; } set { _bitrate = value; } }

        /// <summary>Volume of the built-in speech, from 0 to 1 (the app's SAPI voice uses it).</summary>
        public double TtsVolume { get; set; } = 1.0;

        /// <summary>True once the page has said it is ready.</summary>
        public bool WebViewReady { get { return IsReady; } }

        /// <summary>
        /// Sends a settings message to the page. The message is an object whose "type" names it:
        /// "pref/set" and "audio/prefs" carry sound settings (ignoreSilence, earconsEnabled,
        /// earconVolume in percent, bitrate), which are kept here and sent to the page as one
        /// "setAudioPrefs" command with every setting known so far; any other type is sent as a
        /// command of that name with the remaining fields (its failures are thrown).
        /// </summary>
        public async Task SendToWebAsync(object message)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            var fields = _json.Deserialize<Dictionary<string, object>>(_json.Serialize(message)) ?? new Dictionary<string, object>();
            string type = fields.ContainsKey("type") ? Convert.ToString(fields["type"]) : null;
            if (string.IsNullOrEmpty(type)) throw new ArgumentException("Mensagem sem tipo para a página de áudio.", nameof(message));
            fields.Remove("type");
            if (type != "pref/set" && type != "audio/prefs")
            {
                await CallAsync(type, fields);
                return;
            }
            if (fields.ContainsKey("ignoreSilence")) IgnoreSilence = Convert.ToBoolean(fields["ignoreSilence"]);
            if (fields.ContainsKey("earconsEnabled")) EarconsEnabled = Convert.ToBoolean(fields["earconsEnabled"]);
            if (fields.ContainsKey("earconVolume")) EarconVolume = Convert.ToInt32(fields["earconVolume"]);
            if (fields.ContainsKey("bitrate")) Bitrate = Convert.ToInt32(fields["bitrate"]);
            var f = new Dictionary<string, object>();
            if (_earconsEnabled.HasValue) f["earconsEnabled"] = _earconsEnabled.Value;
            // The page takes volume as a fraction, as in SyncAudioPrefsAsync.
            if (_earconVolume.HasValue) f["earconVolume"] = _earconVolume.Value / 100.0;
            if (_bitrate.HasValue) f["bitrate"] = _bitrate.Value;
            if (_ignoreSilence.HasValue) f["ignoreSilence"] = _ignoreSilence.Value;
            // The settings are already kept here and in prefs.json, and go to the page again with
            // the next SyncAudioPrefsAsync, so a page that does not answer is logged, not thrown
            // into the settings tab's handlers.
            try { await CallAsync("setAudioPrefs", f); }
            catch (Exception ex) { ErrorLog.Write(ex); }
        }

        private async void SendPrefsFireAndForget()
        {
            try { await SendToWebAsync(new { type = "pref/set" }); } catch { }
        }

        /// <summary>Stops the voice message or recording that is playing, without waiting; a failure is ignored.</summary>
        public async void StopPlayback()
        {
            try { await StopPlaybackAsync(); } catch { }
        }
    }
}
