namespace QuaroNia
{
    /// <summary>One person mentioned in a draft: the account id and the name shown for it. A
    /// composer keeps its markers as a List&lt;MentionMarker&gt; in its Tag.</summary>
    public sealed class MentionMarker
    {
        public string UserId { get; set; }
        public string Name { get; set; }
    }
}
