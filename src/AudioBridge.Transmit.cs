using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuaroNia
{
    public partial class AudioBridge
    {
        /// <summary>
        /// Joins a media room with the room name, identity and admin flag sent along with the
        /// address and token, for a page that labels the session with them.
        /// </summary>
        public Task JoinRoomAsync(string room, string url, string user, string token, bool isAdmin)
        {
            var f = new Dictionary<string, object>();
            f["url"] = url;
            f["token"] = token;
            f["room"] = room;
            f["identity"] = user;
            f["admin"] = isAdmin;
            f["musicMuted"] = RoomMusicMuted;
            return CallAsync("join", f);
        }

        /// <summary>
        /// Changes the send bitrate (bit/s) of the current session, with the voice defaults for
        /// the rest of the room audio; 0 or less changes nothing.
        /// </summary>
        public Task UpdateAudioSettingsAsync(int audioBitrate)
        {
            if (audioBitrate <= 0) return Task.FromResult(0);
            return ApplyRoomAudioAsync(new RoomAudioDto { bitrate_kbps = audioBitrate / 1000 });
        }

        /// <summary>Mutes or unmutes every remote participant heard in the current session.</summary>
        public Task SetAllMuteAsync(bool muted)
        {
            if (!IsReady) return Task.FromResult(0);
            return CallAsync("muteRemote", new Dictionary<string, object> { { "muted", muted } });
        }

        /// <summary>
        /// Mutes a source without waiting: "microphone" closes or opens the mic, "music" the room
        /// music, anything else the remote participants. A failure goes to the error log.
        /// </summary>
        public async void SetMute(string source, bool muted)
        {
            try
            {
                if (source == "microphone") await SetMicAsync(!muted);
                else if (source == "music") await SetRoomMusicMutedAsync(muted);
                else await CallAsync("muteRemote", new Dictionary<string, object> { { "muted", muted } });
            }
            catch (System.Exception ex)
            {
                ErrorLog.Write(ex);
            }
        }
    }
}
