/*
 * Splits a Windows command line into an executable path and its arguments. Candidates lists the
 * possible executable paths: the quoted text if the line starts with a closed quote, otherwise
 * each prefix that ends in a known extension at a word end, or else the first word. Pick takes the
 * first candidate the exists callback accepts; failing that, it keeps extending while the added
 * text doesn't start an option. Split and ExePath build on these two.
 */
using System;
using System.Collections.Generic;

namespace PCSolver.Core.Parse
{
    public static class CommandLine
    {
        private static readonly string[] Extensions =
        {
            ".exe", ".com", ".bat", ".cmd", ".scr",
            ".vbs", ".vbe", ".js", ".jse", ".wsf",
            ".ps1", ".lnk", ".msi", ".cpl", ".msc", ".hta"
        };

        public static List<string> Candidates(string commandLine)
        {
            var result = new List<string>();
            if (commandLine == null) return result;
            string s = commandLine.Trim();
            if (s.Length == 0) return result;

            if (s[0] == '"')
            {
                int close = s.IndexOf('"', 1);
                if (close > 0)
                {
                    string inner = s.Substring(1, close - 1).Trim();
                    if (inner.Length > 0) result.Add(inner);
                    return result;
                }
                // An opening quote with no closing quote is dropped, and the rest is parsed as
                // unquoted text.
                s = s.Substring(1).Trim();
                if (s.Length == 0) return result;
            }

            // A sorted set merges duplicate end positions and orders the candidates from shortest
            // to longest.
            var cuts = new SortedSet<int>();
            foreach (string ext in Extensions)
            {
                for (int from = 0; ; )
                {
                    int idx = s.IndexOf(ext, from, StringComparison.OrdinalIgnoreCase);
                    if (idx < 0) break;
                    int end = idx + ext.Length;
                    // An extension counts only where it ends a word, so the ".exe" in "a.exe.bak"
                    // is ignored. For "C:\My App\run.exe -x", the cut falls right after "run.exe".
                    if (end == s.Length || char.IsWhiteSpace(s[end]) || s[end] == '"')
                        cuts.Add(end);
                    from = idx + 1;
                }
            }
            foreach (int end in cuts)
                result.Add(s.Substring(0, end));

            if (result.Count > 0) return result;

            int cut = 0;
            while (cut < s.Length && !char.IsWhiteSpace(s[cut])) cut++;
            result.Add(s.Substring(0, cut));
            return result;
        }

        public static string Pick(IList<string> candidates, Func<string, bool> exists)
        {
            if (candidates == null || candidates.Count == 0) return null;
            if (exists != null)
            {
                foreach (string c in candidates)
                    if (exists(c)) return c;
            }
            string longest = candidates[0];
            for (int i = 1; i < candidates.Count; i++)
            {
                // Each candidate extends the one before it, so the tail is the added text. For
                // example, "C:\a.exe" and then "C:\a.exe /b.exe" give the tail "/b.exe", which
                // stops the walk at "C:\a.exe".
                string tail = candidates[i].Substring(candidates[i - 1].Length)
                    .TrimStart();
                if (tail.Length > 0 && (tail[0] == '-' || tail[0] == '/')) break;
                longest = candidates[i];
            }
            return longest;
        }

        public static bool Split(string commandLine, Func<string, bool> exists,
            out string exe, out string args)
        {
            exe = null;
            args = "";
            if (string.IsNullOrWhiteSpace(commandLine)) return false;
            string s = commandLine.Trim();

            if (s[0] == '"')
            {
                int close = s.IndexOf('"', 1);
                // An empty quote pair at the start, or a quote that is never closed, makes the
                // split fail.
                if (close <= 1) return false;
                string inner = s.Substring(1, close - 1).Trim();
                if (inner.Length == 0) return false;
                exe = inner;
                args = s.Substring(close + 1).Trim();
                return true;
            }

            string path = Pick(Candidates(s), exists);
            if (string.IsNullOrEmpty(path) || path.Length > s.Length) return false;
            exe = path;
            args = s.Substring(path.Length).Trim();
            return true;
        }

        public static string ExePath(string commandLine) => Pick(Candidates(commandLine), null);
    }
}
