using System;
using System.Collections.Generic;

namespace QuaroNia
{
    /// <summary>
    /// Property names are lower-case and snake_case to match the wire fields, so renaming any of
    /// them stops that field from being filled when the payload is deserialized.
    /// </summary>
    public class StreamResultDto
    {
        public string boot { get; set; }
        public long v { get; set; }
        public List<string> topics { get; set; }
        public List<string> rooms { get; set; }
    }

    public class InboxNoteDto
    {
        public int id { get; set; }
        public string sender_id { get; set; }
        public string created_at { get; set; }
    }

    public class InboxDto
    {
        /// <summary>
        /// Ids are int, so values past int range fail to deserialize.
        /// </summary>
        public int last_message_id { get; set; }
        public int last_note_id { get; set; }
        public List<MessageDto> messages { get; set; }
        public List<InboxNoteDto> notes { get; set; }
    }

    public class RecordedNoteArgs : EventArgs
    {
        public string Mime { get; set; }
        /// <summary>
        /// Audio arrives as Base64 text, so its length is about four thirds of SizeBytes.
        /// </summary>
        public string AudioBase64 { get; set; }
        public int DurationSec { get; set; }
        public long SizeBytes { get; set; }
        /// <summary>
        /// What the note was recorded for, set when it is handed on: "dmVoice" for a private
        /// message, "room" for the room history, "ptt" for a held push-to-talk recording.
        /// </summary>
        public string Kind { get; set; }
        /// <summary>The file holding the note, when it was written to disk; null for base64 only.</summary>
        public string FilePath { get; set; }
        /// <summary>Length of the note in milliseconds.</summary>
        public int DurationMs { get; set; }

        /// <summary>Where the note goes: "room" or "dm".</summary>
        public string Scope { get; set; }
        /// <summary>The room id or the contact id the note goes to.</summary>
        public string TargetId { get; set; }
        /// <summary>A name for the note's cache file, such as "Teste WAV".</summary>
        public string Label { get; set; }

        private string _mediaType;

        /// <summary>
        /// The file type of the audio ("webm", "ogg", "wav"); unless set, it follows the MIME type.
        /// </summary>
        public string MediaType
        {
            get
            {
                if (!string.IsNullOrEmpty(_mediaType)) return _mediaType;
                string mime = (Mime ?? "").ToLowerInvariant();
                if (mime.Contains("ogg")) return "ogg";
                if (mime.Contains("wav")) return "wav";
                if (mime.Contains("mpeg") || mime.Contains("mp3")) return "mp3";
                return "webm";
            }
            set { _mediaType = value; }
        }
    }

    /// <summary>The server's answer to the sign-up e-mail check (POST /v1/auth/test-email).</summary>
    public class EmailTestDto
    {
        public string email { get; set; }
        /// <summary>The account already using the address, or empty when it is free.</summary>
        public string id { get; set; }
        public string app_version { get; set; }
        public string server_version { get; set; }
        [System.Web.Script.Serialization.ScriptIgnore]
        public string appVersion { get { return app_version; } }
        [System.Web.Script.Serialization.ScriptIgnore]
        public string serverVersion { get { return server_version; } }
    }
}
