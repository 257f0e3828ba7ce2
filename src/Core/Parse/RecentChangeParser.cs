using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PCSolver.Core.Parse
{
    /// <summary>
    ///     "최근 변경" — 최근에 깔리거나 고쳐진 프로그램. 윈도우 업데이트만으로는 일상의 변화를 잡지 못한다.
    ///     Pure parser — 호출하는 쪽에서 붙인다. 두 이벤트 로그와 설치 목록에서 읽은 값만 다룬다.
    /// </summary>
    public static class RecentChangeParser
    {
        public const int MaxItems = 40;
        public const int Days = 30;

        /// <summary>
        ///     설치 관리자 이벤트(1033/1034) 한 건. props:
        ///     0=제품 1=버전 2=언어 3=결과 4=제조사 5=GUID. 결과는 숫자 그대로 비교한다(0 = 성공) — 제품명·제조사는 번역하지 않고 그대로 보여준다.
        /// </summary>
        public static RecentChange Msi(DateTime atUtc, int eventId, IList<object> props)
        {
            // Only 1033 and 1034 are handled; any other event id yields null so callers can skip
            // it.
            if (eventId != 1033 && eventId != 1034) return null;
            string name = Text(props, 0, 150);
            if (name == null) return null;
            string kind;
            if (eventId == 1034)
                kind = "제거";
            else
            {
                string result = Text(props, 3, 20); // SUCCESS = 0
                // An empty or missing result field counts as success, and any other value, such as
                // "1603", becomes a failed install.
                kind = result == null || result == "0" ? "설치" : "설치 실패";
            }
            return new RecentChange
            {
                At = KstTime(atUtc), Kind = kind, Name = name,
                Version = Text(props, 1, 60), Publisher = Text(props, 4, 100),
            };
        }

        /// <summary>
        ///     윈도우 업데이트 이벤트(19). props 0=업데이트 제목. 보안 정의 업데이트와 Store 앱 항목은 뺀다 — Store 앱까지 표에 오르면
        ///     설치 목록 쪽과 겹쳐 같은 앱이 두 줄이 된다.
        /// </summary>
        public static RecentChange WindowsUpdate(DateTime atUtc, IList<object> props)
        {
            string title = Text(props, 0, 200);
            if (title == null || IsDefenderSignature(title) || IsStoreApp(title)) return null;
            return new RecentChange { At = KstTime(atUtc), Kind = "윈도우 업데이트", Name = title };
        }

        /// <summary>
        ///     Store 로 깔린 앱인지 — 제목이 Store 제품 ID(대문자·숫자 12글자) + 하이픈 + 이름 모양이면 그렇다고 본다.
        /// </summary>
        public static bool IsStoreApp(string title)
        {
            // The title is trimmed first, and the name part after the hyphen may hold no spaces.
            return title != null && StoreAppTitle.IsMatch(title.Trim());
        }

        /// <summary>
        ///     보안 정의 업데이트인지 — 윈도우 업데이트 이벤트에 이것만 쌓이면 표가 같은 줄로 채워진다. 윈도우 업데이트 기록에서만 떼어낸다.
        /// </summary>
        public static bool IsDefenderSignature(string title)
        {
            return title.IndexOf("KB2267602", StringComparison.OrdinalIgnoreCase) >= 0
                || title.IndexOf("보안 인텔리전스", StringComparison.Ordinal) >= 0
                || title.IndexOf("Security Intelligence", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        ///     설치 목록에서 — 이벤트 로그가 안 닿는 것을 보완하는 쪽. InstallDate
        ///     는 yyyyMMdd 문자열이다. 오늘 것도 넣는다. 앞날짜이거나 기간을 넘은 것은 뺀다.
        /// </summary>
        public static List<RecentChange> FromPrograms(IEnumerable<InstalledProgram> programs, DateTimeOffset nowKst)
        {
            var list = new List<RecentChange>();
            if (programs == null) return list;
            DateTime today = nowKst.Date;
            foreach (InstalledProgram p in programs)
            {
                if (p == null) continue;
                string name = Clean(p.Name, 150);
                if (name == null || string.IsNullOrWhiteSpace(p.InstallDate)) continue;
                DateTime d;
                if (!DateTime.TryParseExact(p.InstallDate.Trim(), "yyyyMMdd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) continue;
                if (d > today) continue; // 날짜가 틀린 항목
                // Whole-day dates make TotalDays a whole number, so an entry exactly 30 days old
                // is kept and 31 days old is dropped.
                if ((today - d).TotalDays > Days) continue;
                list.Add(new RecentChange
                {
                    At = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Kind = "설치 · 업데이트", Name = name,
                    Version = Clean(p.Version, 60), Publisher = Clean(p.Publisher, 100),
                });
            }
            return list;
        }

        /// <summary>
        ///     합치기. 우선은 이벤트 로그 쪽(기록된 시각이 있으니). 설치 목록 쪽에서 온 건 같은 이름이 그 날짜에 이미 있으면 뺀다 — 종류까지는 안 따진다.
        /// </summary>
        public static List<RecentChange> Merge(IEnumerable<RecentChange> events, IEnumerable<RecentChange> fromPrograms)
        {
            bool ignored;
            return Merge(events, fromPrograms, out ignored);
        }

        public static List<RecentChange> Merge(IEnumerable<RecentChange> events, IEnumerable<RecentChange> fromPrograms, out bool capped)
        {
            var evs = (events ?? Enumerable.Empty<RecentChange>()).Where(x => x != null).ToList();
            // Only events with an At of at least ten characters and a name go into the lookup set,
            // since the key needs a full day prefix.
            var seen = new HashSet<string>(evs.Where(x => x.At != null && x.At.Length >= 10 && x.Name != null)
                .Select(x => x.At.Substring(0, 10) + "|" + x.Name.Trim().ToLowerInvariant()));
            var merged = new List<RecentChange>(evs);
            foreach (RecentChange x in (fromPrograms ?? Enumerable.Empty<RecentChange>()))
            {
                if (x == null || x.At == null || x.Name == null) continue;
                // The key is the first ten characters of At (the yyyy-MM-dd day) plus the trimmed
                // lower-case name, so an event at "2024-05-03 14:22" and a program row dated
                // "2024-05-03" for the same name count as one.
                string key = x.At.Substring(0, Math.Min(10, x.At.Length)) + "|" + x.Name.Trim().ToLowerInvariant();
                if (seen.Contains(key)) continue;
                merged.Add(x);
            }
            var once = new HashSet<string>();
            var sorted = merged
                .OrderByDescending(x => x.At ?? "", StringComparer.Ordinal)
                .Where(x => once.Add((x.At ?? "").Substring(0, Math.Min(10, (x.At ?? "").Length)) + "|" + x.Kind + "|"
                                     + (x.Name ?? "").Trim().ToLowerInvariant()))
                .ToList();
            // Capped is true only when more than MaxItems rows survived, so exactly 40 rows is not
            // reported as cut.
            capped = sorted.Count > MaxItems;
            return sorted.Take(MaxItems).ToList();
        }

        /// <summary>
        ///     원본값에서 바로 결과로. 한쪽이라도 읽혔으면 결과를 낸다 — 이벤트 로그가 막혀도 설치 목록으로 표가 선다(그때 Missing 으로 어느 쪽이 비었는지 알린다).
        ///     두 기록을 둘 다 못 읽으면 예외 — 지어낸 빈 목록이 아니라 "수집 실패"가 그리로 간다.
        /// </summary>
        public static RecentChangesResult Collect(Func<IEnumerable<RecentChange>> readMsi,
            Func<IEnumerable<RecentChange>> readUpdates, IEnumerable<InstalledProgram> programs,
            DateTimeOffset nowKst, Action<string> log)
        {
            var evs = new List<RecentChange>();
            var missing = new List<string>();
            Exception firstErr = null;
            foreach (var src in new[] { new { Name = "윈도우 설치 관리자 기록", Read = readMsi },
                                        new { Name = "윈도우 업데이트 기록", Read = readUpdates } })
            {
                try { evs.AddRange(src.Read() ?? Enumerable.Empty<RecentChange>()); }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    firstErr = ex;
                    missing.Add(src.Name);
                    if (log != null) log(src.Name + " 을 못 읽음: " + ex.GetType().Name + " " + ex.Message);
                }
            }
            // Both event sources failing is an error, but one failing still yields a result with
            // that source listed in Missing.
            if (missing.Count == 2)
                throw new InvalidOperationException("설치 · 업데이트 기록을 둘 다 못 읽음", firstErr);
            List<InstalledProgram> prog = programs == null ? new List<InstalledProgram>() : programs.ToList();
            // An empty program list is reported as missing even though no exception happened.
            if (prog.Count == 0) missing.Add("설치 목록");
            List<RecentChange> fromProg = FromPrograms(prog, nowKst);
            bool capped;
            List<RecentChange> items = Merge(evs, fromProg, out capped);
            return new RecentChangesResult
            {
                Items = items, Capped = capped, Missing = missing.Count > 0 ? missing : null,
                EventCount = evs.Count, ProgramCount = fromProg.Count,
            };
        }

        private static string KstTime(DateTime atUtc)
        {
            // The kind is forced to UTC so a local or unspecified DateTime is not shifted again
            // before Kst.Format.
            return Kst.Format(new DateTimeOffset(DateTime.SpecifyKind(atUtc, DateTimeKind.Utc)));
        }

        private static string Text(IList<object> props, int i, int max)
        {
            if (props == null || i < 0 || i >= props.Count || props[i] == null) return null;
            string s = props[i] as string;
            if (s == null) return null;
            s = Clean(s, max);
            // The literal "(NULL)" is treated the same as an absent value.
            return s == null || s == "(NULL)" ? null : s;
        }

        private static string Clean(string s, int max)
        {
            if (s == null) return null;
            // Runs of whitespace, including newlines, collapse to one space before trimming and
            // cutting to max characters.
            s = Regex.Replace(s, @"\s+", " ").Trim();
            if (s.Length == 0) return null;
            if (s.Length <= max) return s;
            return s.Substring(0, max);
        }

        // 앞 12글자 + 하이픈 + 이름 — 글자가 대문자 + 숫자라 CI 는 필요 없다.
        private static readonly Regex StoreAppTitle =
            new Regex(@"^[0-9A-Z]{12}-\S+$", RegexOptions.CultureInvariant);
    }
}
