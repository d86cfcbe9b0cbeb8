using System.Globalization;

namespace QuaroNia
{
    /// <summary>Recognises text that is exactly one signed 64-bit integer in its canonical form.</summary>
    public static class SignedInt64Text
    {
        /// <summary>
        /// True when the text is a whole signed 64-bit number written the way
        /// long.ToString(InvariantCulture) writes it: "42", "-7", "0"; not "+1", "007", "1.0" or " 5".
        /// </summary>
        public static bool IsCanonicalText(string text)
        {
            long value;
            if (string.IsNullOrEmpty(text)) return false;
            if (!long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value)) return false;
            return value.ToString(CultureInfo.InvariantCulture) == text;
        }
    }
}
