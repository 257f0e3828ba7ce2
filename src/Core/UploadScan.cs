/*
 * Describes the JSON shapes for uploads: scan results with their nested findings, app failures and
 * recent changes, and fix reports with their result rows and undo summaries. It also builds the
 * preview shown before sending. UploadPreview.Build lists the queue folder through Uploader and
 * loads each file as a scan or a fix. It turns the findings or results into heading, group and
 * item rows, and stores each file's row text so that ChangedFor can later tell whether a file's
 * displayed text differs between two previews. An unreadable file is counted and noted rather than
 * stopping the build.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PCSolver.Core
{
    public class UploadScan
    {
        public string ScanId { get; set; }
        public DateTimeOffset AtKst { get; set; }
        public bool IsAdmin { get; set; }       // 점검이 관리자 권한으로 돌았는지
        public string AppVersion { get; set; }  // 이 프로그램의 버전
        public bool OtherAccount { get; set; } // 관리자 권한을 다른 계정의 자격으로 받은 상태로 점검함
        public bool IsRecheck { get; set; }     // 조치 직후 다시 점검한 결과
        /// <summary>
        /// The non-null default lets code fill nested fields without a null check.
        /// </summary>
        public SystemSummary System { get; set; } = new SystemSummary();
        public PerfSummary Perf { get; set; }   // 점검 시 잰 느려짐 원인·지표
        /// <summary>
        /// NullValueHandling.Ignore leaves the property out of the JSON when it is null, so
        /// optional sections are absent rather than written as null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string TechNote { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<UploadAppFail> AppFailDetails { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<UploadRecentChange> RecentChanges { get; set; } // 실행 파일·설치 프로그램 변경 근거
        /// <summary>
        /// The nullable bool lets "not reported" (null, so omitted) differ from an explicit false.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? RecentChangesCapped { get; set; } // 변경 근거가 한도에서 일부 잘렸는지
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> RecentChangesMissing { get; set; } // 변경 근거 수집이 부분 실패한 이름들
        public Fingerprint Fingerprint { get; set; } = new Fingerprint();
        /// <summary>
        /// Lists start empty, so they serialize as [] and AddScan can loop over Findings and
        /// CollectorErrors without a null check.
        /// </summary>
        public List<UploadFinding> Findings { get; set; } = new List<UploadFinding>();
        public List<string> CollectorErrors { get; set; } = new List<string>();
        public List<Category> UnreadCategories { get; set; } = new List<Category>();
    }

    public class UploadAppFail
    {
        public string Exe { get; set; }      // 파일명 (예: PtWebBrowser.exe)
        public string Path { get; set; }     // 실행 폴더
        public string Company { get; set; }  // 파일 정보의 제작사
        public string Product { get; set; }  // 파일 정보의 제품명
        public string FileVersion { get; set; } // 파일 정보의 버전
        public string FileDate { get; set; } // 실행 파일의 수정일
        public int Crashes { get; set; }     // 강제 종료 수
        public int Hangs { get; set; }       // 먹통 수
        public List<UploadAppFailEvent> Events { get; set; } = new List<UploadAppFailEvent>();
    }

    public class UploadAppFailEvent
    {
        public string At { get; set; }       // 사건 시각
        public string Kind { get; set; }     // "crash" 또는 "hang"
        public string AppVersion { get; set; }
        public string Module { get; set; }        // 망가진 출처 모듈의 파일명 (anyplace.dll)
        public string ModuleVersion { get; set; } // 망가진 출처 모듈의 파일 버전
        public string ExceptionCode { get; set; } // 예외코드 (0xc0000005)
    }

    public class UploadRecentChange
    {
        public string At { get; set; }      // 관측 시각
        public string Kind { get; set; }
        public string Name { get; set; }    // 프로그램/작업/파일 이름
        public string Version { get; set; }
        public string Publisher { get; set; }
    }

    public class UploadFinding
    {
        public string Id { get; set; }
        public Category Category { get; set; }
        public Severity Severity { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public string FixKind { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string AdName { get; set; }
    }

    public class FixReport
    {
        public string ReportId { get; set; }
        public string ScanId { get; set; }
        public DateTimeOffset AtKst { get; set; }
        public List<FixReportRow> Results { get; set; } = new List<FixReportRow>();
        public string LogTail { get; set; }
        public List<UndoSummary> Undo { get; set; } = new List<UndoSummary>();
    }

    public class FixReportRow
    {
        public string FindingId { get; set; }
        public string FixKind { get; set; }
        public bool Ok { get; set; }
        public bool NeedsAttention { get; set; }
        public bool Verified { get; set; }
        public string Message { get; set; }
    }

    public class UndoSummary
    {
        public string Id { get; set; }
        public string FixKind { get; set; }
        public string FindingTitle { get; set; }
        public DateTimeOffset AtKst { get; set; }
        public bool Undone { get; set; }
    }
    /// <summary>올릴 내용 미리 보기의 한 줄. Heading ≠ null 이면 제목 줄,
    /// Group ≠ null 이면 분류 제목, 그 밖은 항목 줄로 Tag/Title/Detail/Tone 을 쓴다.</summary>
    public class PreviewRow
    {
        public string Heading { get; set; }
        public string Group { get; set; }
        public string Tag { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public RowTone Tone { get; set; }
        /// <summary>
        /// Heading takes precedence over Group, and exactly one of IsHeading, IsGroup and IsItem is
        /// true for any row.
        /// </summary>
        public bool IsHeading { get { return Heading != null; } }
        public bool IsGroup { get { return Heading == null && Group != null; } }
        public bool IsItem { get { return Heading == null && Group == null; } }
    }

    public class PreviewAlsoItem
    {
        public PreviewAlsoItem(string label, string text) { Label = label; Text = text; }
        public string Label { get; private set; }
        public string Text { get; private set; }
    }

    public class UploadPreview
    {
        public int ScanFiles { get; private set; }
        public int FixFiles { get; private set; }
        public int ScanRows { get; private set; }
        public int FixRows { get; private set; }
        public int SkippedFiles { get; private set; } // 읽지 못해 건너뜀
        /// <summary>이 화면을 보여 준 순간의 각 파일 화면 글(이름별)</summary>
        private readonly Dictionary<string, string> _shownText = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>화면을 보여 준 뒤 주어진 파일들의 화면 글이 바뀌었나</summary>
        public static bool ChangedFor(UploadPreview shown, UploadPreview now, IEnumerable<string> files)
        {
            // Any null argument counts as "no change".
            if (shown == null || now == null || files == null) return false;
            foreach (var f in files)
            {
                string sa, sn;
                // A file missing from the current preview, because it was skipped or is gone, is
                // ignored.
                if (!now._shownText.TryGetValue(f, out sn)) continue;
                // A file only in the current preview is also treated as unchanged. Only text
                // present in both that differs by ordinal comparison returns true.
                if (shown._shownText.TryGetValue(f, out sa) && !string.Equals(sa, sn, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Skipped files are not counted, so a queue holding only unreadable files reports nothing
        /// to upload.
        /// </summary>
        public bool HasAnythingToUpload { get { return ScanFiles + FixFiles > 0; } }
        /// <summary>대기함 폴더를 읽지 못해 미리 보기를 만들 수 없었음</summary>
        public bool FolderUnreadable { get; private set; }
        public List<string> Notes { get; private set; } = new List<string>();
        /// <summary>화면에 보여진 보낼 파일들의 이름</summary>
        public List<string> FileNames { get; private set; } = new List<string>();
        public List<PreviewAlsoItem> Also { get; private set; } = new List<PreviewAlsoItem>();
        public List<PreviewRow> Rows { get; private set; } = new List<PreviewRow>();

        private static readonly RowTone[] ScanOrder = { RowTone.Danger, RowTone.Caution, RowTone.Ok, RowTone.Guide };
        private static readonly RowTone[] FixOrder = { RowTone.Failed, RowTone.Guide, RowTone.Fixed };

        public static UploadPreview Build(string pendingDir)
        {
            var p = new UploadPreview();
            // A missing or empty path gives an empty preview with FolderUnreadable left false.
            if (string.IsNullOrEmpty(pendingDir) || !System.IO.Directory.Exists(pendingDir)) return p;
            List<PendingFile> files;
            try
            {
                files = Uploader.ListQueue(pendingDir);
            }
            catch (Exception ex)
            {
                Log.Write("올릴 내용 미리 보기", "대기함을 읽지 못했습니다: " + ex.GetType().Name);
                p.FolderUnreadable = true;
                p.Notes.Add("대기함 폴더를 읽지 못했습니다. 점검 결과는 이 PC 에 남아 있습니다");
                return p;
            }
            foreach (var f in files)
            {
                // The name is recorded before loading, so FileNames also lists files that are
                // skipped later.
                p.FileNames.Add(f.Name);
                try
                {
                    // start marks where this file's rows begin, so TextOf covers only the heading,
                    // group and item rows this file added.
                    int start = p.Rows.Count;
                    if (f.IsFix) p.AddFix(Uploader.LoadFix(f.Path)); else p.AddScan(Uploader.LoadScan(f.Path));
                    // The text is stored only when loading and row building succeed, so a skipped
                    // file has no entry and ChangedFor ignores it.
                    p._shownText[f.Name] = TextOf(p.Rows.Skip(start));
                }
                catch (Exception ex)
                {
                    Log.Write("올릴 내용 미리 보기", f.Name + " 읽지 못해 건너뜀: " + ex.GetType().Name);
                    p.SkippedFiles++;
                    p.Notes.Add(UploadTexts.FileUnreadable(f.Name));
                }
            }
            // The extra explanation items are added once for each kind of file present, not once
            // per file.
            if (p.ScanFiles > 0) p.Also.AddRange(UploadTexts.PreviewAlsoScan);
            if (p.FixFiles > 0) p.Also.AddRange(UploadTexts.PreviewAlsoFix);
            return p;
        }

        private void AddScan(UploadScan s)
        {
            ScanFiles++;
            var items = new List<PreviewRow>();
            // A null title or detail becomes "", and the tag and tone both come from the finding's
            // severity.
            foreach (var f in s.Findings) items.Add(new PreviewRow { Tag = ScreenState.SeverityText(f.Severity), Tone = ToneOf(f.Severity), Title = f.Title ?? "", Detail = f.Detail ?? "" });
            foreach (var e in s.CollectorErrors) items.Add(new PreviewRow { Tag = "알림", Tone = RowTone.Guide, Title = e ?? "", Detail = "" });
            // ScanRows counts only item rows (findings plus collector errors), not heading or
            // group rows.
            ScanRows += items.Count;
            Rows.Add(new PreviewRow { Heading = UploadTexts.ScanHeading(Kst.Format(s.AtKst), items.Count) });
            AddGrouped(items, ScanOrder, false);
        }

        private void AddFix(FixReport r)
        {
            FixFiles++;
            var items = new List<PreviewRow>();
            // FixTag and FixTone are both worked out from Ok and NeedsAttention, so every result
            // with the same outcome falls in one group.
            foreach (var x in r.Results) items.Add(new PreviewRow { Tag = FixTag(x), Tone = FixTone(x), Title = ScreenState.FixKindText(x.FixKind), Detail = x.Message ?? "" });
            FixRows += items.Count;
            Rows.Add(new PreviewRow { Heading = UploadTexts.FixHeading(Kst.Format(r.AtKst), items.Count) });
            AddGrouped(items, FixOrder, true);
        }

        /// <summary>줄 묶기 — 톤 순서대로 분류 제목 + 항목들</summary>
        private void AddGrouped(List<PreviewRow> items, RowTone[] order, bool fix)
        {
            // rank is the tone's position in order, and a tone not listed sorts after all listed
            // ones. With ScanOrder, Danger is 0 and Guide is 3, and any other tone gets 4.
            Func<PreviewRow, int> rank = (PreviewRow x) =>
            {
                int k = Array.IndexOf(order, x.Tone);
                return k < 0 ? order.Length : k;
            };
            // The original index is the tiebreak, so items of the same rank keep their input
            // order.
            var sorted = items.Select((x, i) => new { x, i }).OrderBy(a => rank(a.x)).ThenBy(a => a.i).Select(a => a.x);
            // GroupBy keeps the order in which keys first appear, so groups follow the tone order.
            // Within one tone, each distinct Tag forms its own group in the order its first item
            // appears.
            foreach (var g in sorted.GroupBy(x => new { x.Tone, x.Tag }).ToList())
            {
                var list = g.ToList();
                // The group row carries the tone so it can be styled like its items, and its count
                // is the number of items in that group.
                Rows.Add(new PreviewRow { Group = UploadTexts.PreviewGroup(g.Key.Tag, list.Count, fix), Tone = g.Key.Tone });
                Rows.AddRange(list);
            }
        }

        /// <summary>
        /// Every severity other than Danger and Caution shows as Ok.
        /// </summary>
        private static RowTone ToneOf(Severity s) { return s == Severity.Danger ? RowTone.Danger : (s == Severity.Caution ? RowTone.Caution : RowTone.Ok); }
        /// <summary>
        /// Ok with NeedsAttention gives Guide, Ok alone gives Fixed, and not Ok gives Failed
        /// whatever NeedsAttention is. This mirrors FixTag, so Tone and Tag split results the same
        /// way.
        /// </summary>
        private static RowTone FixTone(FixReportRow x) { return x.Ok && x.NeedsAttention ? RowTone.Guide : (x.Ok ? RowTone.Fixed : RowTone.Failed); }

        // 화면에 나갈 파일 하나의 글 — 행 문구가 조금이라도 달라지면 이 글도 달라진다(ChangedFor 참고)
        private static string TextOf(IEnumerable<PreviewRow> rows)
        {
            var sb = new System.Text.StringBuilder();
            // The field separator U+001F and the row separator U+001E keep boundaries distinct, so
            // Title "ab" with Detail "c" differs from "a" with "bc". Only these five text fields
            // count.
            foreach (var x in rows) sb.Append(x.Heading).Append('\u001F').Append(x.Group).Append('\u001F').Append(x.Tag).Append('\u001F').Append(x.Title).Append('\u001F').Append(x.Detail).Append('\u001E');
            return sb.ToString();
        }
        private static string FixTag(FixReportRow x) { return x.Ok && x.NeedsAttention ? "확인 필요" : (x.Ok ? "고침" : "못 고침"); }
    }
}
