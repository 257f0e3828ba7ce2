/*
 * Shortens an executable path for display. Paths under the system program folders or a user's
 * AppData pass through Scrub.UserPaths, with anything below a Temp or INetCache folder collapsed
 * to an ellipsis and the file name. Every other path keeps only a drive or share marker and the
 * file name.
 */
using System;
using System.Text.RegularExpressions;

namespace PCSolver.Core.Parse
{
    public static class AiPath
    {
        private static readonly Regex KnownRoot = new Regex(
            @"^[A-Za-z]:\\(?:Program Files(?: \(x86\))?|ProgramData|Windows)\\" +
            @"|^[A-Za-z]:\\Users\\[^\\]+\\AppData\\",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex TempPart = new Regex(
            @"^(.*?\\AppData\\Local\\(?:Temp|Microsoft\\Windows\\INetCache)\\)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static string ForAi(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;

            string p = path.Trim().Replace('/', '\\');
            int cut = p.LastIndexOf('\\');
            string file = cut >= 0 ? p.Substring(cut + 1) : p;
            // A path that ends in a separator has no file name, so it gives null.
            if (file.Length == 0) return null;

            if (KnownRoot.IsMatch(p))
            {
                var m = TempPart.Match(p);
                if (m.Success)
                {
                    string prefix = Scrub.UserPaths(m.Groups[1].Value);
                    // Text between the Temp or INetCache root and the file name becomes an
                    // ellipsis. For example, Local\Temp\x\y.exe leaves "x\y.exe" (7 characters)
                    // after the prefix. That is not the 5 characters of "y.exe", so the result is
                    // the prefix plus "…\y.exe".
                    if (p.Length - m.Groups[1].Value.Length != file.Length) return prefix + "…\\" + file;
                    return prefix + file;
                }
                return Scrub.UserPaths(p);
            }

            if (p.Length >= 2 && p[1] == ':' && char.IsLetter(p[0]))
                return p.Substring(0, 2) + "\\…\\" + file;

            if (p.StartsWith(@"\\", StringComparison.Ordinal))
                return @"\\…\" + file;

            return "…\\" + file;
        }
    }
}
