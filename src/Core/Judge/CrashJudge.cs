/*
 * Turns collected health inputs into finding rows for blue screens, program crashes and hangs,
 * hardware error records and sudden power losses. Judge runs each routine whose input is present
 * and appends their rows in that fixed order. With dump reading on, bug-check records are first
 * paired with dump culprits by PairCrashes, so each row can name a suspect driver. BugCheckCount
 * reuses the same pairing to count crashes known only from a dump. Every row passes through Row,
 * which sets category and severity and trims the text; Day, Cut and Times shape the smaller
 * pieces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PCSolver.Core.Parse;

namespace PCSolver.Core.Judge
{
    public static class CrashJudge
    {
        /// <summary>
        /// Row caps per category: five bug-check codes, five programs and three hardware event ids
        /// at most. Further groups are dropped after sorting.
        /// </summary>
        private const int MaxBugRows = 5;
        private const int MaxAppRows = 5;
        private const int MaxHwRows = 3;
        /// <summary>
        /// Title and detail limits that Row enforces; the cuts below bound single names inside
        /// them, and IdNameCut bounds the program name inside an id.
        /// </summary>
        private const int MaxTitle = 200;
        private const int MaxDetail = 300;
        private const int NameCut = 60;
        private const int IdNameCut = 80;
        private const int ComponentCut = 40;

        internal const string NoPermissionText = "원인 드라이버: 관리자 권한이 없어 살피지 못함";
        // 덤프는 있는데 일치값이 없는 경우 — 보인 덤프를 모두 읽었고, 맞는 덤프가 없다는 한 가지 뜻만.
        internal const string NoMatchingDumpText = "원인 드라이버: 맞는 덤프를 찾지 못함";
        // 읽히지 않은 덤프가 남은 경우 — 못 확인한 것이지 없다는 뜻은 아니므로 이렇게 단정하지 않는다.
        internal const string NoMatchingDumpUnreadText = "원인 드라이버: 맞는 덤프를 찾지 못함 (읽지 못한 덤프가 있음)";

        private const int DriverCompanyCut = 40;
        private const int DriverVersionCut = 30;

        /// <summary>
        /// Dump-driver lookup defaults to on.
        /// </summary>
        public static List<Finding> Judge(HealthInputs h)
        {
            return Judge(h, true);
        }

        public static List<Finding> Judge(HealthInputs h, bool dumpDriverEnabled)
        {
            var findings = new List<Finding>();
            // A null input yields an empty list rather than an exception.
            if (h == null) return findings;
            // The dump path copes with null records itself and still runs when only dumps exist;
            // the plain path needs a record list.
            if (dumpDriverEnabled)
                findings.AddRange(JudgeBugChecksWithDumps(h));
            else if (h.BugCheckRecords != null)
                findings.AddRange(JudgeBugChecks(h.BugCheckRecords, h.BugChecksCapped));
            if (h.AppFails != null) findings.AddRange(JudgeAppFails(h.AppFails, h.AppFailsCapped));
            if (h.HardwareErrors != null) findings.AddRange(JudgeHardware(h.HardwareErrors, h.HardwareErrorsCapped));
            if (h.PowerLosses != null) findings.AddRange(JudgePowerLoss(h.PowerLosses, h.PowerLossesCapped));
            return findings;
        }

        // 30일 창에 덜 들어왔으면 "이상"을 붙여 실제 횟수보다 과소로 보이지 않게 한다.
        private static string Times(int n, bool capped) { return n.ToString() + (capped ? "번 이상" : "번"); }

        // 코드별로 나눈 묶음에 건 Take는 그룹 수가 늘면 "상위 5개"가 아니라 코드값 오름차순 5개가 된다.
        // 횟수→최근 순으로 세우고 앞에서 자른다.

        private static IEnumerable<Finding> JudgeBugChecks(List<BugCheckRecord> records, bool capped)
        {
            // Items are newest first, so Items[0] is each code's latest event. Example: A with 3
            // events, B with 3 and a later latest, C with 1 gives B, A, C. Full ties fall back to
            // ascending code.
            var groups = records.Where(r => r != null)
                                .GroupBy(r => r.Code)
                                .Select(g => new { Code = g.Key, Items = g.OrderByDescending(r => r.AtUtc).ToList() })
                                .OrderByDescending(g => g.Items.Count)
                                .ThenByDescending(g => g.Items[0].AtUtc)
                                .ThenBy(g => g.Code)
                                .Take(MaxBugRows);
            foreach (var g in groups)
            {
                // Fixed eight-digit uppercase hex, so code 80 shows as 00000050; the id uses the
                // lowercased form to stay stable.
                var hex = g.Code.ToString("X8", CultureInfo.InvariantCulture);
                string korean = BugCheckNames.Korean(g.Code);
                string official = BugCheckNames.Official(g.Code);
                if (korean == null) korean = "오류 종류 0x" + hex;
                // Only the three newest days are listed, whatever the count.
                string dates = string.Join(", ", g.Items.Take(3).Select(r => Day(r.AtUtc)));
                string detail = "코드 0x" + hex + (official == null ? "" : "(" + official + ")") + " · " + dates;
                yield return Row("health:bsod:" + hex.ToLowerInvariant(),
                    "블루스크린: " + korean + " (최근 30일 " + Times(g.Items.Count, capped) + ")", detail);
            }
        }

        // 같은 코드·매개변수의 오류와 덤프가 가장 가까운 시각끼리 한 줄로 만나고, 맞는 게 없는 덤프는 따로 남는다.
        internal static List<Crash> PairCrashes(List<BugCheckRecord> records, List<DumpCulprit> dumps)
        {
            // Every non-null record becomes a crash first, so dumps can only attach to records or
            // be added after them.
            var crashes = new List<Crash>();
            if (records != null)
                foreach (var r in records)
                {
                    if (r == null) continue;
                    crashes.Add(new Crash { AtUtc = r.AtUtc, Code = r.Code, Params = r.Params });
                }
            if (dumps == null) return crashes;
            // Only dumps with exactly four parameters can match; dumps without parameters are left
            // out here. Newest dumps claim records first.
            foreach (var dump in dumps.Where(x => x != null && x.Params != null && x.Params.Length == 4).OrderByDescending(x => x.AtUtc))
            {
                Crash best = null;
                foreach (var c in crashes)
                {
                    // Skipping taken crashes keeps each record to at most one dump, and stops
                    // dumps from pairing with one another.
                    if (c.DumpOnly || c.Dump != null) continue;
                    if (c.Code != dump.Code || !SameParams(c.Params, dump.Params)) continue;
                    // The smallest time gap wins, and on an equal gap the earlier record in list
                    // order stays. Example: records at 10:00 and 10:05 with a dump at 10:04 pair
                    // the dump with 10:05.
                    if (best == null || Gap(c.AtUtc, dump.AtUtc) < Gap(best.AtUtc, dump.AtUtc)) best = c;
                }
                if (best != null) best.Dump = dump;
                else crashes.Add(new Crash { AtUtc = dump.AtUtc, Code = dump.Code, Params = dump.Params,
                                             Dump = dump, DumpOnly = true });
            }
            return crashes;
        }

        private static bool SameParams(ulong[] a, ulong[] b)
        {
            // Both arrays must hold exactly four values, equal position by position.
            return a != null && b != null && a.Length == 4 && b.Length == 4 && a.SequenceEqual(b);
        }
        private static long Gap(DateTime a, DateTime b)
        {
            long d = a.Ticks - b.Ticks;
            return d < 0 ? -d : d;
        }

        // 최근 30일 블루스크린 건수. 덤프 보기를 켰을 때는 짝이 없는 덤프만 있는 건도 센다.
        public static int BugCheckCount(HealthInputs h, bool dumpDriverEnabled)
        {
            // -1 signals no input at all.
            if (h == null) return -1;
            var raw = h.BugChecks30d;
            // A negative raw count, dumps off, or no dump list returns the raw figure unchanged.
            if (!dumpDriverEnabled || raw < 0 || h.DumpCulprits == null) return raw;
            var records = h.BugCheckRecords == null ? 0 : h.BugCheckRecords.Count(r => r != null);
            // Records are clamped so raw minus records never goes below zero.
            if (records > raw) records = raw;
            var readable = raw - records;
            // Dump-only crashes are assumed to overlap the events that have no record, so only the
            // larger of the two is kept. Example: raw 5 with 3 records gives 2; with 2 dump-only
            // crashes the total stays 5, and with 4 it becomes 7.
            var keep = Math.Max(readable, PairCrashes(h.BugCheckRecords, h.DumpCulprits).Count(c => c.DumpOnly));
            return records + keep;
        }

        private static IEnumerable<Finding> JudgeBugChecksWithDumps(HealthInputs h)
        {
            // With neither records nor dumps there is nothing to report.
            if (h.BugCheckRecords == null && h.DumpCulprits == null) yield break;
            var rows = PairCrashes(h.BugCheckRecords, h.DumpCulprits);
            // Per-crash driver text needs a dump list that was read without being blocked by
            // missing admin rights.
            bool perCrash = !h.DumpsNeedAdmin && h.DumpCulprits != null;
            // A dump with no parameters counts as unread, which selects the weaker "not found"
            // wording.
            bool anyUnreadDump = h.DumpCulprits != null && h.DumpCulprits.Any(d => d != null && d.Params == null);
            // Same ordering as the plain path, but over paired rows, so dump-only crashes form or
            // join groups too.
            var groups = rows.GroupBy(c => c.Code)
                             .Select(g => new { Code = g.Key, Items = g.OrderByDescending(c => c.AtUtc).ToList() })
                             .OrderByDescending(g => g.Items.Count)
                             .ThenByDescending(g => g.Items[0].AtUtc)
                             .ThenBy(g => g.Code)
                             .Take(MaxBugRows);
            foreach (var g in groups)
            {
                var hex = g.Code.ToString("X8", CultureInfo.InvariantCulture);
                string korean = BugCheckNames.Korean(g.Code);
                string official = BugCheckNames.Official(g.Code);
                if (korean == null) korean = "오류 종류 0x" + hex;
                string head = "코드 0x" + hex + (official == null ? "" : "(" + official + ")");
                var shown = g.Items.Take(3).ToList();
                string dates = string.Join(", ", shown.Select(c => Day(c.AtUtc)));
                string detail;
                if (!perCrash)
                {
                    // When dumps were blocked, the no-permission text is added; with no dump list
                    // and no block, only dates follow.
                    detail = head + " · " + dates + (h.DumpsNeedAdmin ? " · " + NoPermissionText : "");
                }
                else
                {
                    string noMatch = anyUnreadDump ? NoMatchingDumpUnreadText : NoMatchingDumpText;
                    // Each of the up to three shown crashes gets its driver text, or the chosen
                    // no-match text when no dump paired with it.
                    var texts = shown.Select(c => c.Dump == null ? noMatch : DriverText(c.Dump)).ToList();
                    // 세 건의 문구가 모두 같으면 세 번 잇지 않는다.
                    if (texts.Distinct(StringComparer.Ordinal).Count() == 1)
                        detail = head + " · " + dates + " · " + texts[0];
                    else
                        detail = FitPerCrash(head, shown.Select((c, i) => Day(c.AtUtc) + " " + texts[i]).ToList());
                }
                yield return Row("health:bsod:" + hex.ToLowerInvariant(),
                    "블루스크린: " + korean + " (최근 30일 " + Times(g.Items.Count, h.BugChecksCapped) + ")", detail);
            }
        }

        // 머리에 붙여도 300자(MaxDetail) 안에 들도록 세 줄 가운데 앞에서부터 맞는 만큼만.
        // 0번째는 항상 넣는다.
        private static string FitPerCrash(string head, List<string> parts)
        {
            // Part 0 is always taken, even when it alone exceeds the limit; Row's final cut still
            // applies afterward.
            string detail = head;
            int taken = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                string next = detail + " · " + parts[i];
                // For every part except the last, 12 characters are held back for the trailing
                // count of skipped crashes.
                int reserve = i < parts.Count - 1 ? 12 : 0;
                if (taken > 0 && next.Length + reserve > MaxDetail) break;
                detail = next;
                taken++;
            }
            if (taken < parts.Count)
                detail = detail + " · 그 밖 " + (parts.Count - taken).ToString() + "번";
            return detail;
        }

        // 덤프가 맞는 드라이버를 잡았으면 원인으로 보이는 드라이버를,
        // 드라이버 주소를 못 찾았으면 그 까닭을.
        internal static string DriverText(DumpCulprit d)
        {
            // The caller must pass a non-null dump.
            if (!string.IsNullOrWhiteSpace(d.DriverFile))
            {
                var name = Cut(d.DriverFile.Trim(), NameCut, ellipsis: true);
                // An uncertain match gets hedged wording plus the note, or a no-file-info
                // fallback.
                if (d.Uncertain) return "원인일 수 있는 드라이버: " + name
                    + " (" + (string.IsNullOrWhiteSpace(d.Note) ? "파일 정보 없음" : d.Note.Trim()) + ")";
                // Company, version and file date are each optional; the parentheses appear only if
                // at least one is present.
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(d.Company)) parts.Add(Cut(d.Company.Trim(), DriverCompanyCut, ellipsis: true));
                if (!string.IsNullOrWhiteSpace(d.Version)) parts.Add("버전 " + Cut(d.Version.Trim(), DriverVersionCut, ellipsis: true));
                if (!string.IsNullOrWhiteSpace(d.FileDate)) parts.Add(d.FileDate.Trim());
                return "원인으로 보이는 드라이버: " + name + (parts.Count > 0 ? " (" + string.Join(", ", parts) + ")" : "");
            }
            // With no driver file, the note explains why, or a default says no driver address was
            // found.
            var note = string.IsNullOrWhiteSpace(d.Note) ? "덤프에서 드라이버 주소를 찾지 못함" : d.Note.Trim();
            return d.Uncertain ? "원인 드라이버 불확실 (" + note + ")" : "원인 드라이버: " + note;
        }

        private static IEnumerable<Finding> JudgeAppFails(List<AppFailRecord> records, bool capped)
        {
            var usedIds = new Dictionary<string, int>();
            // Group order comes from AppFailGroups.Pick; the key is the first record's exe,
            // trimmed and lowercased, and its Exe must not be null.
            var groups = AppFailGroups.Pick(records)
                                      .Select(g => new { Key = g[0].Exe.Trim().ToLowerInvariant(), Items = g })
                                      .Take(MaxAppRows);
            foreach (var g in groups)
            {
                var head = g.Items[0];
                int crashes = g.Items.Count(r => r.Kind == AppFailKind.Crash);
                // Everything that is not a crash counts as a hang.
                int hangs = g.Items.Count - crashes;
                // Picks the module seen most often, case-insensitively, breaking ties by latest
                // time, and shows its newest spelling.
                var module = g.Items.Where(r => !string.IsNullOrWhiteSpace(r.Module))
                                 .GroupBy(r => r.Module.Trim().ToLowerInvariant())
                                 .OrderByDescending(m => m.Count())
                                 .ThenByDescending(m => m.Max(r => r.AtUtc))
                                 .Select(m => m.OrderByDescending(r => r.AtUtc).First().Module.Trim())
                                 .FirstOrDefault();

                var parts = new List<string>();
                if (crashes > 0) parts.Add("비정상 종료 " + crashes.ToString() + "번");
                if (hangs > 0) parts.Add("응답 없음 " + hangs.ToString() + "번");
                if (module != null) parts.Add("오류가 난 부품 파일: " + Cut(module, NameCut, ellipsis: true));
                // The head record's time is shown as the last occurrence.
                parts.Add("마지막 " + Day(head.AtUtc));
                // The key is cut to 80 characters without an ellipsis, so two exes sharing that
                // prefix collide; UniqueId then gives the second one a "#2" suffix.
                yield return Row(UniqueId("app:crash:" + Cut(g.Key, IdNameCut, ellipsis: false), usedIds),
                    "프로그램이 자주 멈추거나 꺼짐: " + Cut(head.Exe.Trim(), NameCut, ellipsis: true)
                    + " (최근 30일 " + Times(g.Items.Count, capped) + ")",
                    string.Join(" · ", parts));
            }
        }

        private static IEnumerable<Finding> JudgeHardware(List<HardwareErrorRecord> records, bool capped)
        {
            // Groups holding any fatal record come first, then the most recent, then ascending id.
            var groups = records.Where(r => r != null)
                                .GroupBy(r => r.EventId)
                                .Select(g => new { Id = g.Key, Items = g.OrderByDescending(r => r.AtUtc).ToList() })
                                .OrderByDescending(g => g.Items.Any(r => r.Fatal))
                                .ThenByDescending(g => g.Items[0].AtUtc)
                                .ThenBy(g => g.Id)
                                .Take(MaxHwRows);
            foreach (var g in groups)
            {
                bool fatal = g.Items.Any(r => r.Fatal);
                var cnt = "(최근 30일 " + Times(g.Items.Count, capped) + ")";
                string title;
                // A fatal record decides the title before the corrected-id check.
                if (fatal) title = "복구되지 않은 하드웨어 오류 " + cnt;
                else if (CorrectedIds.Contains(g.Id)) title = "하드웨어 오류 기록: 수정된 오류 " + cnt;
                else title = "하드웨어 오류 기록 " + cnt;

                // Up to three distinct component names, taken in newest-first order and compared
                // case-sensitively.
                var components = g.Items.Where(r => !string.IsNullOrWhiteSpace(r.Component))
                                    .Select(r => r.Component.Trim())
                                    .Distinct()
                                    .Take(3)
                                    .Select(c => Cut(c, ComponentCut, ellipsis: true))
                                    .ToList();
                var parts = new List<string>();
                if (components.Count > 0) parts.Add("부품: " + string.Join(", ", components));
                parts.Add("마지막 " + Day(g.Items[0].AtUtc));
                parts.Add("메모리 · CPU · 연결 장치 점검이 필요할 수 있습니다");
                yield return Row("health:whea:" + g.Id.ToString(CultureInfo.InvariantCulture),
                    title, string.Join(" · ", parts));
            }
        }

        private static IEnumerable<Finding> JudgePowerLoss(List<PowerLossRecord> records, bool capped)
        {
            // Only records with a zero bug-check code count as sudden power loss; with none, no
            // row is made.
            var unexpected = records.Where(r => r != null && r.BugcheckCode == 0)
                                    .OrderByDescending(r => r.AtUtc)
                                    .ToList();
            if (unexpected.Count == 0) yield break;

            yield return Row("health:power-loss",
                "블루스크린 없이 갑자기 꺼진 기록 (최근 30일 " + Times(unexpected.Count, capped) + ")",
                "마지막 " + Day(unexpected[0].AtUtc) + " · 파워 · 과열 · 전원 버튼을 길게 누른 경우일 수 있습니다");
        }

        private static Finding Row(string id, string title, string detail)
        {
            // Every finding gets the PC-health category and caution severity; title and detail are
            // cut here last.
            return new Finding
            {
                Id = id, Category = Category.PcHealth, Severity = Severity.Caution,
                Title = Cut(title, MaxTitle, ellipsis: true), Detail = Cut(detail, MaxDetail, ellipsis: true),
            };
        }

        private static string Day(DateTime t)
        {
            // Local times are converted to UTC, while Unspecified times are taken to be UTC
            // already.
            var utc = t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);
            return Kst.FormatShort(new DateTimeOffset(utc));
        }

        private static string Cut(string s, int max, bool ellipsis = true)
        {
            // Null, or any string within the limit, is returned unchanged.
            if (s == null || s.Length <= max) return s;
            // 자르기가 서로게이트 쌍 가운데를 가르지 않게 한다.
            int len = max - (ellipsis ? 1 : 0);
            // Example: with max 5 and an ellipsis, len is 4; if s[3] is a high surrogate, three
            // characters and "…" remain.
            if (len > 0 && char.IsHighSurrogate(s[len - 1])) len--;
            return s.Substring(0, len) + (ellipsis ? "…" : "");
        }

        /// <summary>
        /// The first use returns the id as is; repeats return "#2", "#3", and so on.
        /// </summary>
        private static string UniqueId(string id, Dictionary<string, int> seen)
        {
            int n;
            if (!seen.TryGetValue(id, out n))
            {
                seen[id] = 1;
                return id;
            }
            seen[id] = n + 1;
            return id + "#" + (n + 1).ToString();
        }

        /// <summary>
        /// Event ids that get the corrected-error title when no record in the group is fatal.
        /// </summary>
        private static readonly HashSet<int> CorrectedIds =
            new HashSet<int> { 17, 19, 47 };

        /// <summary>
        /// One crash row: a record with its dump, a record without one (Dump null), or a dump with
        /// no matching record (DumpOnly).
        /// </summary>
        internal sealed class Crash
        {
            public DateTime AtUtc;
            public uint Code;
            public ulong[] Params;
            public DumpCulprit Dump;
            public bool DumpOnly;
        }
    }
}
