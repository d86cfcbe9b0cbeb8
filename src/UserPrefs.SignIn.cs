using System.Web.Script.Serialization;

namespace QuaroNia
{
    public partial class UserPrefs
    {
        /// <summary>
        /// "Remember the session" is the same choice as <see cref="RememberLogin"/>: the
        /// protected session is kept exactly when the login is remembered. Not saved twice.
        /// </summary>
        [ScriptIgnore]
        public bool RememberSession
        {
            get { return RememberLogin; }
            set { RememberLogin = value; }
        }

        /// <summary>The role of the last account signed in on this device: "admin" or "user".</summary>
        public string Role { get; set; }

        /// <summary>
        /// Records the role the server gave the signed-in account. Anything other than "admin"
        /// is stored as "user". The caller saves the preferences.
        /// </summary>
        public void ApplyRole(string role)
        {
            Role = string.Equals(role, "admin", System.StringComparison.OrdinalIgnoreCase) ? "admin" : "user";
        }
    }
}
