/*
 * Defines the plain data shapes for an AI diagnosis answer read from the server and for a raw
 * transport answer, plus a store that saves fix reports as JSON files. DiagnosisAnswer wraps an
 * optional DiagnosisView, which nests the answer, feedback and pending parts, and the lists in
 * those classes start empty. FixReportStore writes each report to a new file in the pending data
 * folder and returns where it went.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace PCSolver.Core
{
    /// <summary>
    /// AI 진단을 부른 결과 — <see cref="View"/> 가 있으면 서버가 보낸 진단 화면의 내용이다.
    /// </summary>
    public class DiagnosisAnswer
    {
        public bool Ok { get; set; }
        public int Status { get; set; }
        /// <summary>
        /// Read-only shortcut to View.Since. It is null whenever no View is set, so callers need
        /// not check View first.
        /// </summary>
        public string Since { get { return View == null ? null : View.Since; } }
        public DiagnosisView View { get; set; }
        public bool Unreachable { get; set; }
        public string Error { get; set; }
        public TimeSpan? ClockOffset { get; set; }
    }

    public class DiagnosisView
    {
        /// <summary>
        /// Starts as "none", so a view whose JSON carries no state still reads "none" instead of
        /// null.
        /// </summary>
        public string State { get; set; } = "none";
        public string Since { get; set; }
        public string FailKind { get; set; }
        public bool ReviewSameAi { get; set; }
        public string ReviewReason { get; set; }
        public AiAnswer Answer { get; set; }
        public AiFeedback Feedback { get; set; }
        public AiPending PendingNew { get; set; }
    }

    public class AiAnswer
    {
        public string Summary { get; set; }
        /// <summary>서버가 보낸 글 그대로</summary>
        public string Confidence { get; set; }
        /// <summary>
        /// The three lists start empty, so a newly built answer can be iterated without null
        /// checks.
        /// </summary>
        public List<AiPoint> Points { get; set; } = new List<AiPoint>();
        public List<AiCandidate> Candidates { get; set; } = new List<AiCandidate>();
        public List<AiSource> Sources { get; set; } = new List<AiSource>();
    }

    public class AiCandidate
    {
        public int Rank { get; set; }
        public string Cause { get; set; }
        public string Why { get; set; }
        public string Likelihood { get; set; }
        public string HowToCheck { get; set; }
        public List<string> Facts { get; set; } = new List<string>();
        public List<string> Guesses { get; set; } = new List<string>();
        public List<string> Evidence { get; set; } = new List<string>();
        public List<string> Steps { get; set; } = new List<string>();
        public AiFix Fix { get; set; }
        public string Parts { get; set; }
    }

    public class AiPoint
    {
        public string Text { get; set; }
        public bool Seen { get; set; }
    }

    public class AiFix
    {
        public string FindingId { get; set; }
        public string FixKind { get; set; }
        public string Name { get; set; }
    }

    public class AiSource
    {
        public string Title { get; set; }
        public string Url { get; set; }
    }

    public class AiFeedback
    {
        public string Choice { get; set; }
        public string OtherText { get; set; }
        public string At { get; set; }
        public string Where { get; set; }
    }

    public class AiPending
    {
        public string State { get; set; }
        public string FailKind { get; set; }
    }

    public static class FixReportStore
    {
        public const string FilePrefix = "fix-";
        private const string SubFolder = "pending";

        /// <summary>고친 결과 보고서 하나를 대기함 폴더에 새 파일로 남기고 그 위치를 돌려준다</summary>
        public static string Save(FixReport r)
        {
            if (r == null) throw new ArgumentNullException("r");
            // Every fix report file name starts with FilePrefix, followed by a stamp built from
            // r.AtKst.
            return SaveNew(FilePrefix + Kst.FileStamp(r.AtKst), r);
        }

        /// <summary>대기함 폴더에 stem 이름으로 새 파일을 남긴다 — 점검 결과(PendingStore)도 이 길로 남긴다</summary>
        internal static string SaveNew(string stem, object r)
        {
            string dir = DataDir.EnsureData(SubFolder);
            string path = Path.Combine(dir, stem + ".json");
            // Picks the first free name. If stem.json exists it tries stem-2.json, then
            // stem-3.json, and so on.
            for (int n = 2; File.Exists(path); n++) path = Path.Combine(dir, stem + "-" + n + ".json");
            // Writes under a .tmp name first and renames it afterwards, so a file with the final
            // .json name appears only after writing has finished. File.Move does not replace an
            // existing file.
            string tmp = path + ".tmp";
            Json.WriteFile(tmp, r, false);
            File.Move(tmp, path);
            // The returned path may carry a -n suffix added by the loop above.
            return path;
        }
    }

    public class TransportAnswer
    {
        public int Status { get; set; }
        public string Body { get; set; }
        public string Error { get; set; }
        public DateTimeOffset? ServerDate { get; set; }
    }
}
