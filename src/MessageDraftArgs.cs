namespace QuaroNia
{
    /// <summary>
    /// What the user is about to send to the room: the typed text and, optionally, an audio file
    /// picked from disk, with the format it is converted to before sending.
    /// </summary>
    public class MessageDraftArgs
    {
        public string Text { get; set; }
        /// <summary>The picked file on disk, or null for a text-only message.</summary>
        public string MediaFilePath { get; set; }
        /// <summary>The picked file's type, from its extension ("mp3", "wav", "ogg"...).</summary>
        public string MediaType { get; set; }
        /// <summary>The format the file is converted to before sending ("webm"), or null to send it as it is.</summary>
        public string TranscodeSuffix { get; set; }

        public bool HasMedia { get { return !string.IsNullOrEmpty(MediaFilePath); } }
    }
}
