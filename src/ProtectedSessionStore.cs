/*
 * Keeps the login session (email, access token and refresh token) as JSON, encrypted with Windows
 * DPAPI for the current user, in session.dat under UserPrefs.DataDir. SaveSession serializes and
 * protects the values; TryLoadSession reads, unprotects and parses them. Both directions must pass
 * the same Entropy bytes. If any step of loading throws, the file is deleted. Failures are
 * reported through return values, not exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace QuaroNia
{
    public static partial class ProtectedSessionStore
    {
        /// <summary>
        /// Changing these bytes makes existing session files fail to decrypt, so TryLoadSession
        /// deletes them.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("QuaroNia.Session.DPAPI.v1");

        public static string SessionPath
        {
            get { return Path.Combine(UserPrefs.DataDir, "session.dat"); }
        }

        public static bool HasSavedSession()
        {
            return File.Exists(SessionPath);
        }

        public static bool SaveSession(string email, string accessToken, string refreshToken)
        {
            // Email and access token are required; a null refresh token is saved as an empty
            // string.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(accessToken)) return false;
            try
            {
                JavaScriptSerializer js = new JavaScriptSerializer();
                var dict = new Dictionary<string, string>();
                dict["email"] = email.Trim();
                dict["token"] = accessToken;
                dict["refresh_token"] = refreshToken ?? "";
                string json = js.Serialize(dict);
                byte[] plain = Encoding.UTF8.GetBytes(json);

                byte[] cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                // Zeroes the plaintext byte copy once the encrypted form exists.
                Array.Clear(plain, 0, plain.Length);
                File.WriteAllBytes(SessionPath, cipher);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool TryLoadSession(out string email, out string accessToken, out string refreshToken)
        {
            email = null;
            accessToken = null;
            refreshToken = null;
            try
            {
                if (!File.Exists(SessionPath)) return false;
                byte[] cipher = File.ReadAllBytes(SessionPath);
                // CurrentUser scope means only the same Windows account can decrypt; for any other
                // account this throws and the catch runs.
                byte[] plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
                string json = Encoding.UTF8.GetString(plain);
                Array.Clear(plain, 0, plain.Length);

                JavaScriptSerializer js = new JavaScriptSerializer();
                var dict = js.Deserialize<Dictionary<string, string>>(json);
                if (dict != null && dict.ContainsKey("email") && dict.ContainsKey("token"))
                {
                    email = dict["email"];
                    accessToken = dict["token"];
                    refreshToken = dict.ContainsKey("refresh_token") ? dict["refresh_token"] : null;
                    // The outputs are already filled even when this returns false. It returns true
                    // when either token is non-blank, so a session holding only a refresh token
                    // still loads.
                    return !string.IsNullOrWhiteSpace(accessToken) || !string.IsNullOrWhiteSpace(refreshToken);
                }
            }
            catch
            {
                // An unreadable or corrupt file is deleted, so later loads return false without
                // failing again. A file that parses but lacks email or token is kept.
                ClearSession();
            }
            return false;
        }

        public static void ClearSession()
        {
            // Delete errors are swallowed; the file may remain afterwards.
            try
            {
                if (File.Exists(SessionPath))
                {
                    File.Delete(SessionPath);
                }
            }
            catch { }
        }
    }
}
