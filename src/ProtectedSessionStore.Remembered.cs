using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace QuaroNia
{
    /// <summary>
    /// Single-value access to the protected session file, for the sign-in code that keeps the
    /// e-mail and the session token apart. The file format is the one <see cref="SaveSession"/>
    /// writes ("email", "token", "refresh_token"), so <see cref="TryLoadSession"/> reads what is
    /// stored here. The password is never written.
    /// </summary>
    public static partial class ProtectedSessionStore
    {
        /// <summary>The session token kept for automatic sign-in: the refresh token, else the access token.</summary>
        public static string LoadSessionToken()
        {
            var d = ReadEntries();
            string refresh = Entry(d, "refresh_token");
            return !string.IsNullOrWhiteSpace(refresh) ? refresh : Entry(d, "token");
        }

        /// <summary>Stores the session (refresh) token, keeping the remembered e-mail.</summary>
        public static void SaveSessionToken(string sessionToken)
        {
            var d = ReadEntries();
            d["token"] = "";
            d["refresh_token"] = sessionToken ?? "";
            WriteEntries(d);
        }

        /// <summary>The remembered e-mail, or null.</summary>
        public static string LoadRememberedEmail()
        {
            return Entry(ReadEntries(), "email");
        }

        /// <summary>Stores the e-mail, keeping any session token.</summary>
        public static void SaveRememberedEmail(string email)
        {
            var d = ReadEntries();
            d["email"] = (email ?? "").Trim();
            WriteEntries(d);
        }

        /// <summary>Forgets the e-mail; a stored session token stays.</summary>
        public static void ClearRememberedEmail()
        {
            var d = ReadEntries();
            if (!d.ContainsKey("email")) return;
            d["email"] = "";
            WriteEntries(d);
        }

        /// <summary>
        /// A password kept in the protected file, or null. This store never writes one (the sign-in
        /// form promises the password is not saved), so only a file written elsewhere can hold it.
        /// </summary>
        public static string LoadRememberedPassword()
        {
            return Entry(ReadEntries(), "password");
        }

        private static string Entry(Dictionary<string, string> d, string key)
        {
            string value;
            return d.TryGetValue(key, out value) && !string.IsNullOrEmpty(value) ? value : null;
        }

        private static Dictionary<string, string> ReadEntries()
        {
            try
            {
                if (File.Exists(SessionPath))
                {
                    byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(SessionPath), Entropy, DataProtectionScope.CurrentUser);
                    string json = Encoding.UTF8.GetString(plain);
                    Array.Clear(plain, 0, plain.Length);
                    var d = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(json);
                    if (d != null) return d;
                }
            }
            catch
            {
                // Unreadable files are removed, as TryLoadSession does.
                ClearSession();
            }
            return new Dictionary<string, string>();
        }

        /// <summary>Writes the entries back; with no e-mail and no token left the file is removed.</summary>
        private static void WriteEntries(Dictionary<string, string> d)
        {
            if (!d.ContainsKey("email")) d["email"] = "";
            if (!d.ContainsKey("token")) d["token"] = "";
            if (!d.ContainsKey("refresh_token")) d["refresh_token"] = "";
            bool empty = true;
            foreach (var v in d.Values) if (!string.IsNullOrWhiteSpace(v)) empty = false;
            if (empty) { ClearSession(); return; }
            try
            {
                byte[] plain = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(d));
                byte[] cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                Array.Clear(plain, 0, plain.Length);
                File.WriteAllBytes(SessionPath, cipher);
            }
            catch { }
        }
    }
}
