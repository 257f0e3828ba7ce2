using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PCSolver.Core
{
    /// <summary>
    /// Drops values that identify nothing: the dummies manufacturers burn when
    /// they skip the serial, and the all-zeros/all-FF values some hardware
    /// reports.
    ///
    /// Two PCs sharing "TO BE FILLED BY O.E.M." are not the same PC, so such
    /// a value is treated as missing.
    ///
    /// Only the specific placeholders listed here, plus values that are
    /// nothing but one repeated character. Short strings are not dropped for
    /// being short.
    /// </summary>
    public static class FingerprintFilter
    {
        static readonly string[] DummySerials =
        {
            "to be filled by o.e.m.", "to be filled by oem", "o.e.m.", "oem",
            "default string", "default", "none", "n/a", "na", "not applicable",
            "not specified", "not available", "unknown", "system serial number",
            "base board serial number", "baseboard serial number", "chassis serial number",
            "serial number", "serialnumber", "sernum", "empty", "null",
            "123456789", "1234567890", "0123456789",
        };

        // Known placeholder UUIDs. A UUID that is not one of these can still
        // be junk, but there is no way to tell junk from unique here.
        static readonly string[] DummyUuids =
        {
            "03000200-0400-0500-0006-000700080009",
            "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF",
            "00000000-0000-0000-0000-000000000000",
        };

        /// <summary>
        /// Returns the upper-case, hyphenated, brace-free UUID or null; never throws.
        /// </summary>
        public static string CleanUuid(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;

            string u = value.Trim().Trim('{', '}').Trim().ToUpperInvariant();
            Guid g;
            // The 36-character check rejects the digits-only and other forms TryParseExact with
            // "D" would otherwise refuse anyway, keeping the lookup below on one spelling.
            if (u.Length != 36 || !Guid.TryParseExact(u, "D", out g)) return null;   // not a UUID at all
            // Works because u is already upper case, matching the list.
            if (DummyUuids.Contains(u)) return null;

            string hex = u.Replace("-", "");
            // Catches any single repeated hex digit, such as all 1s, not only the listed ones.
            if (hex.All(c => c == hex[0])) return null;

            return u;
        }

        public static string CleanSerial(string value)
        {
            if (value == null) return null;

            // Trims NUL too, which firmware pads fixed-width fields with.
            string s = value.Trim('\0', ' ', '\t', '\r', '\n');
            if (s.Length == 0) return null;
            // Exact whole-value match only; a serial merely containing "oem" is kept.
            if (DummySerials.Contains(s.ToLowerInvariant())) return null;
            // "0000" or "XXXXXXXX" is dropped; a one-character serial is dropped as well, since it
            // is trivially all one character.
            if (s.All(c => c == s[0])) return null;
            return s;
        }

        /// <summary>
        /// Canonical hyphen-separated MAC, or null if it is not one.
        ///
        /// Accepts "001122334455", "00-11-22-33-44-55", "00:12:34:56:78:9A",
        /// "0012.3456.789A". The first byte must have both low bits clear
        /// (unicast, globally-managed): locally-administered and multicast
        /// entries belong to virtual adapters and would make two
        /// otherwise-different machines look like one.
        /// </summary>
        public static string CleanMac(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;

            var hex = new StringBuilder(12);
            string raw = value.Trim();
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == ':' || c == '-' || c == '.' || c == ' ') continue;
                // Any other character, including letters past F, rejects the whole value rather
                // than being skipped.
                if (!Uri.IsHexDigit(c)) return null;
                hex.Append(char.ToUpperInvariant(c));
            }
            // Separators are not position-checked, so "0011-2233-4455" is also accepted.
            if (hex.Length != 12) return null;

            string h = hex.ToString();
            // Only the first byte carries the unicast and local bits: 02 or 03 in it fails.
            int oui = int.Parse(h.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if ((oui & 0x02) != 0) return null;   // locally administered
            if ((oui & 0x01) != 0) return null;   // multicast

            // A card that was never programmed passes both bit tests above
            // — 00 is unicast and globally administered. It still identifies
            // nothing.
            if (h.All(c => c == '0') || h.All(c => c == 'F')) return null;

            // 001122334455 becomes 00-11-22-33-44-55.
            return string.Join("-", Enumerable.Range(0, 6).Select(i => h.Substring(i * 2, 2)));
        }
    }
}
