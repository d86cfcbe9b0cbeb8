using System;

namespace QuaroNia
{
    /// <summary>
    /// A room message ready to upload: its text, and either the prepared audio or, for a text-only
    /// message, the text itself as a small file for the local copy.
    /// </summary>
    public class MessageDraftPayload
    {
        /// <summary>The typed text, possibly empty when audio goes alone.</summary>
        public string Text { get; set; }
        /// <summary>The text shown for the message while it is being published.</summary>
        public string ServerText { get; set; }
        public bool HasMedia { get; set; }
        /// <summary>The MIME type of the prepared audio, sent as the recording's codec.</summary>
        public string Mime { get; set; }
        public MessageDraftFile File { get; set; }
        public long SizeBytes { get; set; }
        public DateTime? CreatedAt { get; set; }
        public string TranscodeSuffix { get; set; }
        /// <summary>A client-side id that ties the optimistic feed entry to this upload.</summary>
        public string ClientMessageId { get; set; }
    }

    /// <summary>A file of a prepared room message.</summary>
    public class MessageDraftFile
    {
        public string FileName { get; set; }
        public byte[] Data { get; set; }
    }
}
