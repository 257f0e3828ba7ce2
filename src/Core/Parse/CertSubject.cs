/*
 * Scans a subject string such as "CN=Name, O=Org" one key at a time and returns the first
 * non-empty CN value, trimmed, or null. A value may be double-quoted, where a doubled quote stands
 * for one quote. Otherwise it is unquoted, and a backslash takes the next character literally.
 */
using System;
using System.Text;

namespace PCSolver.Core.Parse
{
    public static class CertSubject
    {
        public static string CommonName(string subject)
        {
            if (string.IsNullOrWhiteSpace(subject)) return null;
            int i = 0;
            int n = subject.Length;
            while (i < n)
            {
                while (i < n && (subject[i] == ' ' || subject[i] == ',' || subject[i] == ';')) i++;
                int kStart = i;
                while (i < n && subject[i] != '=' && subject[i] != ',') i++;
                // A segment with no '=' before the next comma or the end stops the whole scan. For
                // example, "foo, CN=x" meets the comma at index 3 first, so it returns null.
                if (i >= n || subject[i] != '=')
                    break;
                string key = subject.Substring(kStart, i - kStart).Trim();
                i++;
                while (i < n && subject[i] == ' ') i++;

                var sb = new StringBuilder();
                if (i < n && subject[i] == '"')
                {
                    // Text after the closing quote, up to the next comma, is skipped.
                    i++;
                    while (i < n)
                    {
                        if (subject[i] == '"')
                        {
                            if (i + 1 < n && subject[i + 1] == '"') { sb.Append('"'); i += 2; continue; }
                            i++;
                            break;
                        }
                        sb.Append(subject[i++]);
                    }
                    while (i < n && subject[i] != ',') i++;
                }
                else
                {
                    while (i < n && subject[i] != ',')
                    {
                        if (subject[i] == '\\' && i + 1 < n) i++;
                        sb.Append(subject[i++]);
                    }
                }
                if (string.Equals(key, "CN", StringComparison.OrdinalIgnoreCase))
                {
                    string v = sb.ToString().Trim();
                    // An empty CN does not end the scan, so a later CN can still be returned.
                    if (v.Length > 0) return v;
                }
            }
            return null;
        }
    }
}
