namespace QuaroNia
{
    /// <summary>
    /// A message found by a poll that has not been put into the feed yet, with what its
    /// announcement needs.
    /// </summary>
    public class RealtimeMessageEvent
    {
        public int Id { get; set; }
        /// <summary>"room" or "dm".</summary>
        public string Scope { get; set; }
        public long Sequence { get; set; }
        public string SenderName { get; set; }
        public string PreviewText { get; set; }
    }
}
