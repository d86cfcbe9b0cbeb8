namespace QuaroNia
{
    /// <summary>
    /// Why the server removed the signed-in account from the session: the kind the server sent
    /// ("ban", or any other value for a disconnect by an administrator) and its message, if any.
    /// </summary>
    public sealed class AccountRemovedInfo
    {
        public AccountRemovedInfo(string kind, string message)
        {
            Kind = kind;
            Message = message;
        }

        public string Kind { get; private set; }
        public string Message { get; private set; }
    }
}
