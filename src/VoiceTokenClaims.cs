using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

namespace QuaroNia
{
    /// <summary>Reads claims from the voice access token (a JWT) without checking its signature.</summary>
    public static class VoiceTokenClaims
    {
        /// <summary>The "sub" claim (the identity the token was issued for), or null.</summary>
        public static string Subject(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            string[] parts = token.Split('.');
            if (parts.Length < 2) return null;
            try
            {
                string b64 = parts[1].Replace('-', '+').Replace('_', '/');
                b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
                string json = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
                var claims = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                object sub;
                return claims != null && claims.TryGetValue("sub", out sub) && sub != null ? Convert.ToString(sub) : null;
            }
            catch (FormatException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
