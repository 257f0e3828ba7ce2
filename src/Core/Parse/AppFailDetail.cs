/*
 * Turns application crash and hang records into one summary per program, using the groups that
 * AppFailGroups.Pick supplies. For each group, the first non-blank path is passed to the caller's
 * facts callback. The summary carries the cleaned file metadata, the crash and hang counts, and up
 * to MaxEvents event rows, with times formatted through Kst.Format. FileFacts is what the callback
 * returns, and AppFailDetail and AppFailEvent hold the output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PCSolver.Core.Parse
{
    public sealed class FileFacts
    {
        public string Company;
        public string Product;
        public string FileVersion;
        public DateTime? WrittenUtc;
    }

    public class AppFailDetail
    {
        public string Exe { get; set; }
        public string Path { get; set; }
        public string Company { get; set; }
        public string Product { get; set; }
        public string FileVersion { get; set; }
        public string FileDate { get; set; }
        public int Crashes { get; set; }
        public int Hangs { get; set; }
        public List<AppFailEvent> Events { get; set; } = new List<AppFailEvent>();
    }

    public class AppFailEvent
    {
        public string At { get; set; }
        public string Kind { get; set; }
        public string AppVersion { get; set; }
        public string Module { get; set; }
        public string ModuleVersion { get; set; }
        public string ExceptionCode { get; set; }
    }

    public static class AppFailDetailBuilder
    {
        public const int MaxEvents = 10;

        public static List<AppFailDetail> Build(
            IEnumerable<AppFailRecord> records,
            Func<string, FileFacts> facts)
        {
            var result = new List<AppFailDetail>();
            foreach (var grp in AppFailGroups.Pick(records))
            {
                // The program name comes from the group's first record, so every group must be
                // non-empty or this index throws.
                var first = grp[0];
                string path = grp.Select(r => r.Path).FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
                FileFacts f = null;
                // A missing or throwing callback leaves all the file facts null instead of failing
                // the whole build.
                if (path != null && facts != null) { try { f = facts(path); } catch { f = null; } }

                var d = new AppFailDetail
                {
                    Exe = first.Exe.Trim(),
                    Path = AiPath.ForAi(path),
                    Company = Clean(f?.Company),
                    Product = Clean(f?.Product),
                    FileVersion = Clean(f?.FileVersion),
                    FileDate = (f != null && f.WrittenUtc.HasValue) ? KstDate(f.WrittenUtc.Value) : null,
                    Crashes = grp.Count(r => r.Kind == AppFailKind.Crash),
                    Hangs = grp.Count(r => r.Kind == AppFailKind.Hang)
                };
                // The counts cover the whole group, but only the first MaxEvents (10) records, in
                // the order Pick gives them, become event rows.
                foreach (var r in grp.Take(MaxEvents))
                {
                    d.Events.Add(new AppFailEvent
                    {
                        At = Kst.Format(new DateTimeOffset(DateTime.SpecifyKind(r.AtUtc, DateTimeKind.Utc))),
                        Kind = r.Kind == AppFailKind.Crash ? "비정상 종료" : "응답 없음",
                        AppVersion = r.AppVersion,
                        Module = r.Module,
                        ModuleVersion = r.ModuleVersion,
                        ExceptionCode = r.ExceptionCode
                    });
                }
                result.Add(d);
            }
            return result;
        }

        private static string Clean(string s)
        {
            if (s == null) return null;
            // Runs of whitespace collapse to single spaces and blank text becomes null. Text is
            // cut to 100 characters before it goes to Scrub.UserPaths.
            s = Regex.Replace(s, @"\s+", " ").Trim();
            if (s.Length == 0) return null;
            return Scrub.UserPaths(s.Length > 100 ? s.Substring(0, 100) : s);
        }

        /// <summary>
        /// Keeps the first 10 characters of the Kst.Format text as the file date, so that text must
        /// be at least 10 characters long or Substring throws.
        /// </summary>
        private static string KstDate(DateTime utc) =>
            Kst.Format(new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc))).Substring(0, 10);
    }
}
