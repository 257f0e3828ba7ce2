using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PCSolver.Core
{
    /// <summary>
    /// Compares current outbound connections against cleanup clues.
    ///
    /// A program talking to the internet is not evidence on its own. Only an
    /// unsigned program running from one of the clue folders gets a finding
    /// of its own; everything else is listed in the summary line.
    /// </summary>
    public static class ConnectionJudge
    {
        public const string SummaryId = "net:connections";
        public const string UnsignedPrefix = "net:unsigned:";

        /// <summary>How many program names the summary line keeps.</summary>
        public const int ShowMax = 15;

        /// <summary>
        /// Middle dot with spaces either side — the same separator the other
        /// findings use.
        /// </summary>
        const string Sep = " · ";

        /// <summary>
        /// Uses the real temp, public and roaming app data folders of the current user.
        /// </summary>
        public static List<Finding> Judge(List<ConnectionInfo> list)
        {
            return Judge(list, DefaultPlaces());
        }

        /// <summary>
        /// Internal so the tests can supply places that do not depend on where
        /// the test runner keeps its files.
        /// </summary>
        internal static List<Finding> Judge(List<ConnectionInfo> list, IList<KeyValuePair<string, string>> places)
        {
            var findings = new List<Finding>();
            if (list == null) return findings;

            // Entries with no name or no live connection are ignored entirely, both for findings
            // and for the summary count.
            var working = list.Where(c => c != null && !string.IsNullOrWhiteSpace(c.ExeName) && c.Connections > 0).ToList();

            // Sorted so that when two paths share an exe name, the one with more connections is
            // the one reported.
            foreach (ConnectionInfo c in working
                .OrderByDescending(c => c.Connections)
                .ThenBy(c => c.ExeName, StringComparer.OrdinalIgnoreCase))
            {
                // A program with no path cannot be placed, so it never gets its own finding; it is
                // counted as unknown below.
                if (c.Signed || string.IsNullOrEmpty(c.ExePath)) continue;

                string place = PlaceOf(c.ExePath, places);
                if (place == null) continue;
                // Programs recognised as security software are skipped even when unsigned and in a
                // clue folder.
                if (SecurityModules.IsProtected(new[] { c.ExeName, c.ExePath }) != null) continue;

                string id = UnsignedPrefix + c.ExeName.ToLowerInvariant();
                // Ids are keyed by lowercase exe name, so one finding per name regardless of how
                // many copies run.
                if (findings.Any(f => f.Id == id)) continue;

                findings.Add(new Finding
                {
                    Id = id,
                    Category = Category.Adware,
                    Severity = Severity.Caution,
                    Title = "서명 없는 프로그램이 인터넷과 연결 중: " + c.ExeName,
                    Detail = "서명 없음 · " + place + "에서 실행 · 바깥과 연결 " + c.Connections + "개 · 고객이 아는 프로그램인지 물어보세요",
                });
            }

            // Counts every pathless entry, including signed ones.
            int unknown = working.Count(c => string.IsNullOrEmpty(c.ExePath));
            var shown = working
                .OrderByDescending(c => c.Connections)
                .ThenBy(c => c.ExeName, StringComparer.OrdinalIgnoreCase)
                .Take(ShowMax)
                .Select(c => c.ExeName + " " + c.Connections +
                    (c.Signed && !c.SignatureValid && !string.IsNullOrEmpty(c.ExePath) ? " (서명 확인 안 됨)" : ""));

            var details = new List<string>
            {
                working.Count == 0
                    ? "지금 바깥과 연결된 프로그램이 없음"
                    : string.Join(", ", shown) + (working.Count > ShowMax ? " 외 " + (working.Count - ShowMax) + "개" : ""),
            };
            if (unknown > 0) details.Add("위치 확인은 권한 필요 " + unknown + "개");

            // The summary goes first so it stays above the per-program findings.
            findings.Insert(0, new Finding
            {
                Id = SummaryId,
                Category = Category.Adware,
                Severity = Severity.Ok,
                Title = "인터넷과 연결 중인 프로그램 " + working.Count + "개",
                Detail = string.Join(Sep, details),
            });

            return findings;
        }

        /// <summary>Which clue folder the path is inside, or null.</summary>
        static string PlaceOf(string path, IList<KeyValuePair<string, string>> places)
        {
            string full;
            // A path GetFullPath rejects counts as outside every folder.
            try { full = Path.GetFullPath(path); }
            catch (Exception) { return null; }

            foreach (KeyValuePair<string, string> p in places)
            {
                // A leftover % means the variable did not expand, and such a string must not be
                // matched as a folder.
                if (string.IsNullOrEmpty(p.Key) || p.Key.IndexOf('%') >= 0) continue;   // expansion failed

                string root;
                // The trailing backslash stops C:\Temp from matching C:\TempFiles\x.exe.
                try { root = Path.GetFullPath(p.Key).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; }
                catch (Exception) { continue; }

                // First match wins, so order of places matters when folders nest.
                if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return p.Value;
            }
            return null;
        }

        static IList<KeyValuePair<string, string>> DefaultPlaces()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>(Environment.ExpandEnvironmentVariables("%TEMP%"), "임시 폴더"),
                new KeyValuePair<string, string>(string.IsNullOrEmpty(local) ? null : Path.Combine(local, "Temp"), "임시 폴더"),
                new KeyValuePair<string, string>(Environment.ExpandEnvironmentVariables("%PUBLIC%"), "공용 폴더"),
                new KeyValuePair<string, string>(Environment.ExpandEnvironmentVariables("%APPDATA%"), "사용자 앱 데이터 폴더"),
            };
        }
    }
}
