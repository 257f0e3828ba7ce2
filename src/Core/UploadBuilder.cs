/*
 * Builds the objects that get uploaded from scan results and fix reports, creating new objects
 * field by field and passing text such as names, titles, versions and messages through
 * Scrub.UserPaths. FromScan turns a ScanResult into an UploadScan, calling the Copy helpers for
 * each sub-part and AdNameFor for each finding. FromFixes builds a FixReport from in-memory fix
 * results, taking each row's fix kind from the plan. Rescrub rebuilds a FixReport that was read
 * back from a file. Both fix paths cut the log with TailOf to at most LogTailMax characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PCSolver.Core.Parse;

namespace PCSolver.Core
{
    /// <summary>
    /// 점검 결과·고친 결과·로그 말미를 올리기 전에 사용자 경로를 닦습니다.
    /// </summary>
    public static class UploadBuilder
    {
        /// <summary>올리는 로그 말미의 최대 글자 수.</summary>
        public const int LogTailMax = 4000;

        /// <summary>점검 결과 아이디에서 사용자 경로를 닦습니다.</summary>
        public static string UploadId(string findingId)
        {
            // FromFixes and Rescrub apply the same Scrub.UserPaths call to FindingId directly, so
            // a finding id goes through the same transformation in scan uploads and fix uploads.
            return Scrub.UserPaths(findingId);
        }

        private static List<UploadAppFail> CopyAppFails(List<AppFailDetail> list)
        {
            // A null list stays null rather than becoming empty, unlike CopySystem and
            // CopyFingerprint, which substitute empty objects.
            if (list == null) return null;
            // Null entries are removed before Take(5), so up to five real apps are sent. For
            // example, seven entries with one null give the first five of the remaining six.
            // Inside each app, a null Events list becomes empty, and events are capped at ten
            // non-null entries in the same way.
            return (from d in list.Where(x => x != null).Take(5)
                    select new UploadAppFail
                    {
                        Exe = Scrub.UserPaths(d.Exe),
                        // Path 는 AI 전송용으로 줄인 경로로만 싣습니다.
                        Path = Parse.AiPath.ForAi(d.Path),
                        Company = Scrub.UserPaths(d.Company),
                        Product = Scrub.UserPaths(d.Product),
                        FileVersion = Scrub.UserPaths(d.FileVersion),
                        FileDate = d.FileDate,
                        Crashes = d.Crashes,
                        Hangs = d.Hangs,
                        Events = (from e in (d.Events ?? new List<AppFailEvent>()).Where(x => x != null).Take(10)
                                  select new UploadAppFailEvent
                                  {
                                      // Timestamps, kinds and exception codes are copied as they
                                      // are; only the text fields are scrubbed.
                                      At = e.At,
                                      Kind = e.Kind,
                                      AppVersion = Scrub.UserPaths(e.AppVersion),
                                      Module = Scrub.UserPaths(e.Module),
                                      ModuleVersion = Scrub.UserPaths(e.ModuleVersion),
                                      ExceptionCode = e.ExceptionCode,
                                  }).ToList(),
                    }).ToList();
        }

        private static List<UploadRecentChange> CopyChanges(List<RecentChange> list)
        {
            if (list == null) return null;
            // The same null handling as CopyAppFails, with a cap of forty non-null changes kept in
            // their original order.
            return (from c in list.Where(x => x != null).Take(40)
                    select new UploadRecentChange
                    {
                        At = c.At,
                        Kind = c.Kind,
                        Name = Scrub.UserPaths(c.Name),
                        Version = Scrub.UserPaths(c.Version),
                        Publisher = Scrub.UserPaths(c.Publisher),
                    }).ToList();
        }

        public static UploadScan FromScan(ScanResult r)
        {
            // Every other input is optional, but a missing scan is an error rather than an empty
            // upload.
            if (r == null) throw new ArgumentNullException("r");
            // RecentChangesCapped and RecentChangesMissing are tied to RecentChanges: both stay
            // null when no change list was collected, so a flag is never sent without its list. An
            // empty missing list is also sent as null.
            var u = new UploadScan
            {
                ScanId = r.ScanId,
                AtKst = r.AtKst,
                IsAdmin = r.IsAdmin,
                AppVersion = Scrub.UserPaths(r.AppVersion),
                System = CopySystem(r.System),
                Fingerprint = CopyFingerprint(r.Fingerprint),
                CollectorErrors = (r.CollectorErrors ?? new List<string>()).Select(Scrub.UserPaths).ToList(),
                UnreadCategories = new List<Category>(r.UnreadCategories ?? new List<Category>()),
                OtherAccount = r.OtherAccount,
                IsRecheck = r.IsRecheck,
                Perf = CopyPerf(r.Perf),
                AppFailDetails = CopyAppFails(r.AppFailDetails),
                RecentChanges = CopyChanges(r.RecentChanges),
                RecentChangesCapped = r.RecentChanges == null ? (bool?)null : r.RecentChangesCapped,
                // 못 센 종류 이름은 닦아 최대 5개까지 올립니다.
                RecentChangesMissing = (r.RecentChanges == null || r.RecentChangesMissing == null
                                        || r.RecentChangesMissing.Count == 0)
                    ? null
                    : r.RecentChangesMissing.Where(x => x != null).Take(5).Select(Scrub.UserPaths).ToList(),
            };
            // A null Findings list adds nothing, and null entries are skipped, so the upload may
            // hold fewer findings than the source.
            foreach (var f in (r.Findings ?? new List<Finding>()))
            {
                if (f == null) continue;
                u.Findings.Add(new UploadFinding
                {
                    Id = UploadId(f.Id),
                    Category = f.Category,
                    Severity = f.Severity,
                    Title = Scrub.UserPaths(f.Title),
                    Detail = Scrub.UserPaths(f.Detail),
                    FixKind = f.FixKind,
                    AdName = AdNameFor(f),
                });
            }
            return u;
        }

        // 애드웨어 점검 결과에만 붙는 이름 — data["adName"].
        // 값이 없거나 비면 null. 경로째 올 수 있어 파일 이름만 80자까지 남기고
        // 사용자 폴더를 닦습니다.
        internal static string AdNameFor(Finding f)
        {
            // Only Adware findings whose severity is not Ok carry this name. Every other finding
            // sends null.
            if (f.Category != Category.Adware || f.Severity == Severity.Ok ||
                f.Data == null) return null;
            // The name is taken only from the data dictionary. A missing key, an empty value or a
            // whitespace-only value all give null.
            string adName;
            if (!f.Data.TryGetValue("adName", out adName) || string.IsNullOrWhiteSpace(adName)) return null;
            var u = Scrub.UserPaths(Path.GetFileName(adName.Trim().Replace('/', '\\').TrimEnd('\\'))).Trim();
            if (u.Length == 0) return null;
            // Names longer than 80 characters are cut to their first 80 characters. For example, a
            // 100-character name keeps characters 0 to 79.
            return u.Length <= 80 ? u : u.Substring(0, 80);
        }

        /// <summary>고친 결과를 올릴 묶음으로 만듭니다. 고치기 종류를 모르는 결과 줄은 뺍니다.</summary>
        public static FixReport FromFixes(string scanId, IList<FixResult> results, IList<PlannedFix> plan,
                                          IList<UndoRecord> undo, string logTail)
        {
            // The first plan entry for each finding id wins, and later duplicates are ignored. Ids
            // are compared ordinally, so ids that differ only in case count as different findings.
            var kind = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var p in (plan ?? new List<PlannedFix>()))
            {
                if (p != null && p.Finding != null && p.Finding.Id != null && !kind.ContainsKey(p.Finding.Id))
                    kind[p.Finding.Id] = p.Finding.FixKind;
            }
            // Each call creates a new report id and timestamp, so calling this twice with the same
            // input produces two distinct reports.
            var f = new FixReport
            {
                ReportId = Guid.NewGuid().ToString(),
                ScanId = scanId,
                AtKst = Kst.Now(),
                LogTail = TailOf(logTail),
            };
            int dropped = 0;
            foreach (var r in (results ?? new List<FixResult>()))
            {
                if (r == null) continue;
                string fix;
                // The lookup uses the raw FindingId, matching the keys taken from the plan.
                // Scrubbing happens only when the row is stored below.
                if (r.FindingId == null || !kind.TryGetValue(r.FindingId, out fix) || string.IsNullOrEmpty(fix))
                {
                    dropped++;   // 고치기 종류를 모르면 빼고 셉니다
                    continue;
                }
                f.Results.Add(new FixReportRow
                {
                    FindingId = Scrub.UserPaths(r.FindingId),
                    FixKind = fix,
                    Ok = r.Ok,
                    NeedsAttention = r.NeedsAttention,
                    Verified = r.Verified,
                    Message = Scrub.UserPaths(r.Message),
                });
            }
            // Dropped rows are logged once as a total, not once per row.
            if (dropped > 0) Log.Write("고친 결과 올릴 자료", "고치기 종류를 못 찾아 뺀 줄 " + dropped + "건");
            foreach (var u in (undo ?? new List<UndoRecord>()))
            {
                if (u == null) continue;
                // Undo records are copied in the order given, with null entries skipped and only
                // the finding title scrubbed.
                f.Undo.Add(new UndoSummary { Id = u.Id, FixKind = u.FixKind, FindingTitle = Scrub.UserPaths(u.FindingTitle), AtKst = u.AtKst, Undone = u.Undone });
            }
            return f;
        }

        // 파일에서 읽은 고친 결과를 올리기 전에 다시 닦습니다.
        public static FixReport Rescrub(FixReport r)
        {
            if (r == null) throw new ArgumentNullException("r");
            // The report id, scan id and timestamp are kept from the file. The log tail and the
            // text fields are cut and scrubbed again. Unlike FromFixes, rows are not checked
            // against a plan, so no row is dropped except nulls.
            var f = new FixReport
            {
                ReportId = r.ReportId,
                ScanId = r.ScanId,
                AtKst = r.AtKst,
                LogTail = TailOf(r.LogTail),
            };
            foreach (var row in (r.Results ?? new List<FixReportRow>()))
            {
                if (row == null) continue;
                f.Results.Add(new FixReportRow
                {
                    FindingId = Scrub.UserPaths(row.FindingId),
                    FixKind = row.FixKind,
                    Ok = row.Ok,
                    NeedsAttention = row.NeedsAttention,
                    Verified = row.Verified,
                    Message = Scrub.UserPaths(row.Message),
                });
            }
            foreach (var u in (r.Undo ?? new List<UndoSummary>()))
            {
                if (u == null) continue;
                f.Undo.Add(new UndoSummary { Id = u.Id, FixKind = u.FixKind, FindingTitle = Scrub.UserPaths(u.FindingTitle), AtKst = u.AtKst, Undone = u.Undone });
            }
            return f;
        }

        private static string TailOf(string logTail)
        {
            // A null log becomes an empty string. Scrubbing happens before the length check, so
            // the limit applies to the scrubbed text.
            var t = Scrub.UserPaths(logTail ?? "");
            if (t.Length <= LogTailMax) return t;
            int start = t.Length - LogTailMax;
            // If the cut point falls on the second half of a surrogate pair, it moves one
            // character forward so the pair is not split. For example, with length 4100 the start
            // is 100; if t[100] is a low surrogate, the result is 3999 characters.
            if (char.IsLowSurrogate(t[start])) start++;
            return t.Substring(start);
        }

        private static SystemSummary CopySystem(SystemSummary s)
        {
            // A missing system summary becomes an empty object rather than null. Drives and update
            // lists become empty when null, and null drives are skipped.
            if (s == null) return new SystemSummary();
            return new SystemSummary
            {
                WindowsName = Scrub.UserPaths(s.WindowsName),
                WindowsBuild = Scrub.UserPaths(s.WindowsBuild),
                Model = Scrub.UserPaths(s.Model),
                Cpu = Scrub.UserPaths(s.Cpu),
                MemoryBytes = s.MemoryBytes,
                MemoryUsedPct = s.MemoryUsedPct,
                Drives = (s.Drives ?? new List<DriveSpace>()).Where(d => d != null)
                    .Select(d => new DriveSpace
                    {
                        // 드라이브 이름도 닦아 올립니다.
                        Letter = Scrub.UserPaths(d.Letter),
                        TotalBytes = d.TotalBytes,
                        FreeBytes = d.FreeBytes,
                    }).ToList(),
                RecentUpdates = (s.RecentUpdates ?? new List<string>()).Select(Scrub.UserPaths).ToList(),
                SystemDiskKind = s.SystemDiskKind,
                UptimeDays = s.UptimeDays,
                StartupCount = s.StartupCount,
            };
        }

        private static PerfSummary CopyPerf(PerfSummary p)
        {
            // Performance data stays null when absent, unlike the system summary.
            if (p == null) return null;
            // 줄마다 이름을 닦아 위 5개만 올립니다.
            Func<List<PerfTop>, List<PerfTop>> top = list =>
                (list ?? new List<PerfTop>()).Where(t => t != null).Take(5).Select(t => new PerfTop
                {
                    Name = Scrub.UserPaths(t.Name),
                    AvgPct = t.AvgPct,
                    MaxPct = t.MaxPct,
                    AvgMb = t.AvgMb,
                    MaxMb = t.MaxMb,
                    AvgKbps = t.AvgKbps,
                    MaxKbps = t.MaxKbps,
                }).ToList();
            // Each top list holds at most five non-null entries, in their original order, and a
            // null list becomes empty.
            return new PerfSummary
            {
                Seconds = p.Seconds,
                CpuAvgPct = p.CpuAvgPct,
                CpuMaxPct = p.CpuMaxPct,
                MemAvgPct = p.MemAvgPct,
                DiskBusyAvgPct = p.DiskBusyAvgPct,
                TopCpu = top(p.TopCpu),
                TopMemory = top(p.TopMemory),
                TopDisk = top(p.TopDisk),
            };
        }

        private static Fingerprint CopyFingerprint(Fingerprint f)
        {
            // Fingerprint values are copied without scrubbing. Macs gets a new list so the upload
            // does not share the source list, while a null Macs stays null.
            if (f == null) return new Fingerprint();
            return new Fingerprint
            {
                BoardUuid = f.BoardUuid,
                BoardSerial = f.BoardSerial,
                Macs = f.Macs == null ? null : new List<string>(f.Macs),
                MachineGuid = f.MachineGuid,
                SystemDiskSerial = f.SystemDiskSerial,
                ActiveMac = f.ActiveMac,
            };
        }
    }
}
