namespace QuaroNia
{
    /// <summary>
    /// One line of the admin panel's "connected now" list: the name and e-mail, whether the
    /// person is online, and where they are. ToString is the text the list and the screen
    /// reader show.
    /// </summary>
    public sealed class OnlineUserRow
    {
        public OnlineUserRow(string label, string email, bool isOnline, string actionReason, string roomId)
        {
            Label = label ?? email ?? "";
            Email = email ?? "";
            IsOnline = isOnline;
            ActionReason = actionReason ?? "";
            RoomId = roomId;
        }

        public string Label { get; }
        public string Email { get; }
        public bool IsOnline { get; }
        public string ActionReason { get; }
        public string RoomId { get; }

        public override string ToString()
        {
            string text = Label;
            if (!string.IsNullOrEmpty(Email) && Email != Label) text += ", " + Email;
            text += IsOnline ? ", online" : ", offline";
            if (!string.IsNullOrEmpty(ActionReason)) text += ", " + ActionReason;
            return text;
        }
    }
}
