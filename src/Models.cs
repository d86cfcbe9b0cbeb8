using System.Collections.Generic;

namespace QuaroNia
{
    // ---------- Response DTO ----------
    public class PttAcquireResultDto
    {
        /// <summary>
        /// Property names are lowercase snake case so they match the server's JSON keys when
        /// deserialized.
        /// </summary>
        public string status { get; set; }
        public string channel_key { get; set; }
        public string livekit_room { get; set; }
        public string grant_id { get; set; }
        public string holder_id { get; set; }
        public string holder_name { get; set; }
        /// <summary>
        /// This stays 0 when the reply omits it, as does queue_position.
        /// </summary>
        public int expires_in_sec { get; set; }
        public int queue_position { get; set; }
        /// <summary>
        /// This may be null when the reply carries no voice connection.
        /// </summary>
        public VoiceConnectionDto voice { get; set; }
        public string message { get; set; }
    }

    public class PttStatusDto
    {
        public string channel_key { get; set; }
        public string livekit_room { get; set; }
        public bool active { get; set; }
        /// <summary>
        /// This is true when the current talk turn belongs to this client.
        /// </summary>
        public bool is_mine { get; set; }
        public string grant_id { get; set; }
        public string holder_id { get; set; }
        public string holder_name { get; set; }
        public int queue_length { get; set; }
        public int queue_position { get; set; }
        public VoiceConnectionDto voice { get; set; }
    }

    public class PttIncomingDto
    {
        /// <summary>
        /// This is false when no one is currently talking to this client.
        /// </summary>
        public bool active { get; set; }
        public string channel_key { get; set; }
        public string livekit_room { get; set; }
        public string from_id { get; set; }
        public string from_name { get; set; }
        public VoiceConnectionDto voice { get; set; }
        /// <summary>The grant of the transmission being offered; a new one for each transmission.</summary>
        public string grant_id { get; set; }
    }
}

namespace QuaroNia
{
    // ---------- Música da sala ----------
    public class MusicTrackDto
    {
        public string entry_id { get; set; }
        public string video_id { get; set; }
        public string playlist_id { get; set; }
        public string title { get; set; }
        /// <summary>Who put the track in the room's player; null for tracks the radio picked.</summary>
        public ProfileDto requested_by { get; set; }

        /// <summary>The text the lists show and screen readers speak.</summary>
        public string Display { get { return title; } }
    }

    public class RoomMusicDto
    {
        public bool configured { get; set; }
        public long revision { get; set; }
        public MusicTrackDto current { get; set; }
        public List<MusicTrackDto> queue { get; set; }
        public int queue_count { get; set; }
        public bool paused { get; set; }
        public bool loading { get; set; }
        public bool radio { get; set; }
        public int volume { get; set; }
        public string playback_error { get; set; }
        public bool can_control { get; set; }
        public bool can_previous { get; set; }
        public bool can_next { get; set; }
    }

    /// <summary>A server request for this client to supply the audio of a queue entry.</summary>
    public class MusicSourceRequestDto
    {
        public long id { get; set; }
        public int slot { get; set; }
        public string kind { get; set; }
        public string action { get; set; }
        public string[] capabilities { get; set; }
        public string quality { get; set; }
        public string entry_id { get; set; }
        public string video_id { get; set; }

        /// <summary>The single "next" entry of an older server, when it names an entry.</summary>
        public static MusicSourceRequestDto FromLegacyNext(MusicSourceRequestDto legacyNext)
        {
            return legacyNext != null && !string.IsNullOrEmpty(legacyNext.entry_id) ? legacyNext : null;
        }

        /// <summary>The request a sync reports as pending, or null when there is none.</summary>
        public static MusicSourceRequestDto FromSyncSignals(MusicSourceSyncSignals signals)
        {
            return signals != null ? FromLegacyNext(signals.Pending) : null;
        }
    }

    /// <summary>The music-source requests waiting for this client in a room.</summary>
    public class ClientMusicSourceRequestFeedResponse
    {
        public List<MusicSourceRequestDto> Requests { get; set; }
        public MusicSourceRequestDto LegacyNext { get; set; }
    }

    /// <summary>A room's music-source sync: the pending request and whether the sync was complete.</summary>
    public class MusicSourceSyncSignals
    {
        public MusicSourceRequestDto Pending { get; set; }
        public bool Incomplete { get; set; }
    }

    public enum MusicSourceOutcome
    {
        IgnoredOrResolved,
        Retryable,
        ClientUnsupported
    }
}
