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
    }
}
