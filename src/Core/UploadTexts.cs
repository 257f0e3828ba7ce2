/*
 * Gathers the on-screen text used for pairing with a phone and for uploading scan and fix results.
 * Fixed sentences are kept as constants, and small builders splice counts, times, file names and
 * error text into sentences. The builders that take an UploadSummary turn its counters (Total,
 * Sent, Failed, Rejected, Remaining, Cancelled, FirstError) into one status line, checking the
 * cases in a fixed order. The two PreviewAlso lists are read-only tables of item pairs for the
 * upload preview. Nothing here holds state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace PCSolver.Core
{
    /// <summary>
    /// 휴대폰과 연결하고 점검 결과·고친 결과를 서버에 올리는 일에서 화면에 실리는 글을 한 곳에 모았다.
    /// </summary>
    public static class UploadTexts
    {
        public const string Unreachable = "\uC11C\uBC84\uC5D0 \uC5F0\uACB0\uD558\uC9C0 \uBABB\uD588\uC2B5\uB2C8\uB2E4 \u2014 \uC778\uD130\uB137 \uC5F0\uACB0\uC744 \uD655\uC778\uD558\uACE0 \uB2E4\uC2DC \uB20C\uB7EC \uC8FC\uC138\uC694. \uC810\uAC80 \uACB0\uACFC\uB294 \uC774 PC \uC5D0 \uB0A8\uC544 \uC788\uC2B5\uB2C8\uB2E4";
        public const string NotPaired = "서버와 아직 연결되지 않았습니다. 휴대폰에서 받은 6자리 번호로 먼저 연결해 주세요";
        /// <summary>
        /// Same wording as the error that PairCode.TryNormalize builds for a bad code.
        /// </summary>
        public const string BadCode = "휴대폰에 나온 6자리 숫자를 넣어 주세요";
        public const string BadAnswer = "\uC11C\uBC84\uAC00 \uBCF4\uB0B8 \uB2F5\uC744 \uC77D\uC9C0 \uBABB\uD588\uC2B5\uB2C8\uB2E4. \uC7A0\uC2DC \uB4A4 \uB2E4\uC2DC \uB20C\uB7EC \uC8FC\uC138\uC694. \uC810\uAC80 \uACB0\uACFC\uB294 \uC774 PC \uC5D0 \uB0A8\uC544 \uC788\uC2B5\uB2C8\uB2E4";
        public const string ScanUploadFailed = "\uC810\uAC80 \uACB0\uACFC\uB97C \uC62C\uB9AC\uC9C0 \uBABB\uD588\uC2B5\uB2C8\uB2E4. \uC7A0\uC2DC \uB4A4 \uB2E4\uC2DC \uB20C\uB7EC \uC8FC\uC138\uC694. \uC810\uAC80 \uACB0\uACFC\uB294 \uC774 PC \uC5D0 \uB0A8\uC544 \uC788\uC2B5\uB2C8\uB2E4";
        public const string FixUploadFailed = "\uACE0\uCE5C \uACB0\uACFC\uB97C \uC62C\uB9AC\uC9C0 \uBABB\uD588\uC2B5\uB2C8\uB2E4. \uC7A0\uC2DC \uB4A4 \uB2E4\uC2DC \uB20C\uB7EC \uC8FC\uC138\uC694. \uC774 PC \uC5D0 \uB0A8\uC544 \uC788\uC2B5\uB2C8\uB2E4";
        public const string FixWaitsForScan = "\uACE0\uCE5C \uACB0\uACFC\uB294 \uADF8 \uC810\uAC80 \uACB0\uACFC\uAC00 \uBA3C\uC800 \uC62C\uB77C\uAC00\uC57C \uC62C\uB9B4 \uC218 \uC788\uC5B4 \uC774 PC \uC5D0 \uB0A8\uACA8 \uB450\uC5C8\uC2B5\uB2C8\uB2E4 \u2014 \uB2E4\uC74C \uC5F0\uACB0 \uB54C \uD568\uAED8 \uC62C\uB9BD\uB2C8\uB2E4";
        public const string PendingFolderUnreadable = "\uB300\uAE30\uD568 \uD3F4\uB354\uB97C \uC77D\uC9C0 \uBABB\uD588\uC2B5\uB2C8\uB2E4. \uC810\uAC80 \uACB0\uACFC\uB294 \uC774 PC \uC5D0 \uB0A8\uC544 \uC788\uC2B5\uB2C8\uB2E4";

        public const string PairWindowTitle = "휴대폰과 연결";
        public const string PairButton = "휴대폰과 연결";
        public const string PairButtonPaired = "\uC11C\uBC84\uC5D0 \uC62C\uB9AC\uAE30";
        public const string PairTip = "휴대폰에 나온 6자리 번호로 고객·기사와 연결하고, 점검 결과를 서버에 올립니다";
        public const string PairTipPaired = "점검 결과와 고친 결과를 서버에 올립니다. 올리기 전에 올라갈 내용을 먼저 볼 수 있습니다";
        public const string PairTipBusy = "\uD558\uB358 \uC77C\uC774 \uB05D\uB09C \uB4A4 \uB20C\uB7EC \uC8FC\uC138\uC694";
        public const string PairTipUploading = "\uACE0\uCE5C \uACB0\uACFC\uB97C \uC62C\uB9AC\uB294 \uC911\uC785\uB2C8\uB2E4 \u2014 \uB05D\uB09C \uB4A4 \uB20C\uB7EC \uC8FC\uC138\uC694";
        public const string LockedNoUpload = "자료 폴더를 믿을 수 없어 점검 결과도 서버로 올리지 않습니다";
        public const string PairEnterHint = "휴대폰 PC해결사에서 [새 점검] 을 누르면 나오는 6자리 번호를 넣어 주세요";
        public const string PairCodeNote = "\uBC88\uD638\uB294 10\uBD84 \uB3D9\uC548\uB9CC \uC4F8 \uC218 \uC788\uACE0, \uD55C \uBC88 \uC4F0\uBA74 \uB05D\uB0A9\uB2C8\uB2E4. \uACF5\uBC31\uC774\uB098 \uD558\uC774\uD508\uC774 \uC11E\uC5EC \uC788\uC5B4\uB3C4 \uAD1C\uCC2E\uC2B5\uB2C8\uB2E4";
        public const string PairCodeName = "6\uC790\uB9AC \uBC88\uD638";
        public const string PairConnect = "\uC5F0\uACB0";
        public const string PairConnecting = "\uC5F0\uACB0\uD558\uB294 \uC911\u2026";
        public const string PairCloseBlocked = "\uC5F0\uACB0\uD558\uB294 \uC911\uC5D0\uB294 \uB2EB\uC744 \uC218 \uC5C6\uC2B5\uB2C8\uB2E4 \u2014 \uC7A0\uC2DC\uB9CC \uAE30\uB2E4\uB824 \uC8FC\uC138\uC694";
        public const string PairWentWrong = "연결하는 중 문제가 생겼습니다. 잠시 뒤 다시 눌러 주세요";

        public const string PreviewBuilding = "\uC62C\uB9B4 \uB0B4\uC6A9\uC744 \uBAA8\uC73C\uB294 \uC911\u2026";
        public const string PreviewFailed = "올릴 내용을 모으지 못했습니다. 잠시 뒤 다시 눌러 주세요. 점검 결과는 이 PC 에 남아 있습니다";
        public const string PreviewEmpty = "연결됐습니다. 올릴 점검 결과가 아직 없습니다 — 점검이 끝난 뒤 [서버에 올리기] 를 눌러 주세요";
        public const string PreviewScrubNote = "사용자 폴더 이름은 <사용자> 로 바꿔 올립니다. 모든 개인정보를 걸러 낸다고 보장하지는 않습니다";
        public const string PreviewAlsoHeading = "\uBAA9\uB85D \uB9D0\uACE0\uB3C4 \uD568\uAED8 \uC62C\uB77C\uAC00\uB294 \uAC83";
        public const string PreviewFixed = "\uACE0\uCE68";
        public const string PreviewNotFixed = "\uBABB \uACE0\uCE68";
        public const string PreviewAttention = "\uD655\uC778 \uD544\uC694";
        public const string PreviewCollectorTag = "\uC54C\uB9BC";
        public const string UploadButton = "\uC62C\uB9AC\uAE30";
        public const string NoteLabel = "기사 메모 — 고객이 말한 증상 (없어도 됩니다 · AI 진단이 같이 봅니다 · 휴대폰에서도 고칠 수 있음)";
        public const string StopButton = "\uADF8\uB9CC\uB450\uAE30";
        public const string CloseButton = "\uB2EB\uAE30";
        public const string ReenterButton = "\uBC88\uD638 \uB2E4\uC2DC \uB123\uAE30";
        public const string Stopping = "그만두는 중 — 지금 보내는 것이 끝나면 멈춥니다";
        public const string UploadWentWrong = "\uC62C\uB9AC\uB294 \uC911 \uBB38\uC81C\uAC00 \uC0DD\uACBD\uC2B5\uB2C8\uB2E4. \uC7A0\uC2DC \uB4A4 \uB2E4\uC2DC \uB20C\uB7EC \uC8FC\uC138\uC694. \uC810\uAC80 \uACB0\uACFC\uB294 \uC774 PC \uC5D0 \uB0A8\uC544 \uC788\uC2B5\uB2C8\uB2E4";
        public const string NothingToUpload = "\uC62C\uB9B4 \uC810\uAC80 \uACB0\uACFC\uAC00 \uC5C6\uC2B5\uB2C8\uB2E4";
        public const string UploadCloseBlocked = "\uC62C\uB9AC\uB294 \uC911\uC785\uB2C8\uB2E4 \u2014 [\uADF8\uB9CC\uB450\uAE30] \uB97C \uB204\uB974\uAC70\uB098 \uB05D\uB0A0 \uB54C\uAE4C\uC9C0 \uAE30\uB2E4\uB824 \uC8FC\uC138\uC694";

        public const string ScanSaving = "\uC810\uAC80 \uACB0\uACFC\uB97C \uB0A8\uAE30\uB294 \uC911\u2026";
        public const string FixSaving = "\uACE0\uCE5C \uACB0\uACFC\uB97C \uB0A8\uAE30\uB294 \uC911\u2026";
        public const string FixUploading = "\uACE0\uCE5C \uACB0\uACFC\uB97C \uC11C\uBC84\uC5D0 \uC62C\uB9AC\uB294 \uC911\u2026";
        public const string FixUploaded = "고친 결과를 서버에 올렸습니다";
        public const string FixUploadLater = "서버에 올리지 못했습니다. 이 PC 에 남겨 두었고 다음 연결 때 올립니다";

        /// <summary>
        /// Puts the status number inside the sentence. For example, 503 gives "... (답 번호 503). 잠시 뒤
        /// 다시 눌러 주세요...".
        /// </summary>
        public static string ServerFailed(int status)
            => "서버가 요청을 처리하지 못했습니다 (답 번호 " + status
                + "). 잠시 뒤 다시 눌러 주세요. 점검 결과는 이 PC 에 남아 있습니다";

        public static string FileUnreadable(string fileName)
            => "\uC77D\uC744 \uC218 \uC5C6\uB294 \uD30C\uC77C(" + fileName + ")\uC740 \uC62C\uB9AC\uC9C0 \uC54A\uACE0 [\uC62C\uB9AC\uAE30] \uB54C \uB530\uB85C \uCE58\uC6CC \uB461\uB2C8\uB2E4";

        public static string RejectedNote(int count)
            => "서버가 받지 않은 파일 " + count + "개는 따로 치워 두었습니다";

        /// <summary>
        /// Appends " · " and RejectedNote only when s.Rejected is above zero, so with Rejected 2
        /// the line gains "서버가 받지 않은 파일 2개는 따로 치워 두었습니다". s must be non-null, and every caller here
        /// checks that first.
        /// </summary>
        private static string WithRejected(string line, UploadSummary s)
            => s.Rejected > 0 ? line + " \u00B7 " + RejectedNote(s.Rejected) : line;

        /// <summary>
        /// Both arguments must be non-null because their Length is read. An empty when or summary
        /// is left out, together with its space or " · " separator.
        /// </summary>
        public static string LastVisit(string when, string summary)
            => "\uC9C0\uB09C \uBC29\uBB38" + (when.Length > 0 ? " " + when : "") + (summary.Length > 0 ? " \u00B7 " + summary : "");

        public static string PairButtonText(bool paired)
            => paired ? PairButtonPaired : PairButton;

        /// <summary>
        /// A blank reason is replaced by the built-in sentence. The text is then trimmed and all
        /// trailing periods are removed before ". " and LockedNoUpload are added, so "Folder
        /// changed.." becomes "Folder changed. " followed by LockedNoUpload.
        /// </summary>
        public static string PairBlockedLocked(string lockedReason)
            => (string.IsNullOrWhiteSpace(lockedReason)
                    ? "프로그램 자료 폴더가 안전하지 않아 고치기를 잠갔습니다. 프로그램을 다시 받아 실행해 주세요."
                    : lockedReason).Trim().TrimEnd('.') + ". " + LockedNoUpload;

        /// <summary>
        /// Tag, a space and the count, followed by one of two unit suffixes chosen by fix.
        /// </summary>
        public static string PreviewGroup(string tag, int count, bool fix)
            => tag + " " + count + (fix ? "\uAC74" : "\uC904");

        /// <summary>
        /// Adds a part only for a nonzero file count and joins the parts with ", ". For example,
        /// (2, 30, 0, 0) gives "점검 결과 2개 · 30줄" plus the fixed ending. When both file counts are
        /// zero, only the ending is returned.
        /// </summary>
        public static string PreviewSummary(int scanFiles, int scanRows, int fixFiles, int fixRows)
        {
            var parts = new List<string>();
            if (scanFiles > 0) parts.Add("점검 결과 " + scanFiles + "개 · " + scanRows + "줄");
            if (fixFiles > 0) parts.Add("\uACE0\uCE5C \uACB0\uACFC " + fixFiles + "\uAC1C \u00B7 " + fixRows + "\uAC74");
            return string.Join(", ", parts) + "\uC744 \uC62C\uB9BD\uB2C8\uB2E4";
        }

        public static string ScanHeading(string when, int count)
            => "점검 " + when + " · 결과 " + count + "줄";

        public static string FixHeading(string when, int count)
            => "\uACE0\uCE5C \uACB0\uACFC " + when + " \u00B7 " + count + "\uAC74";

        /// <summary>
        /// Total comes first. For example, (3, 5) gives "5개 중 3개 올리는 중".
        /// </summary>
        public static string UploadProgress(int done, int total)
            => total + "개 중 " + done + "개 올리는 중";

        /// <summary>
        /// Checks the cases in order: null summary, cancelled, nothing at all, no failures, and
        /// finally some failures. The first case that matches decides the text.
        /// </summary>
        public static string UploadResult(UploadSummary s)
        {
            if (s == null) return UploadWentWrong;
            // Cancellation is checked before the empty case, so a cancelled run always reports it.
            // Failed files are counted with the remaining ones as left on this PC. For example,
            // Sent 2, Remaining 3, Failed 1 gives "2개 올렸고" and 4 left.
            if (s.Cancelled)
            {
                int remaining = s.Remaining + s.Failed;
                string sent = s.Sent > 0 ? s.Sent + "개 올렸고 " : "";
                return WithRejected("\uC62C\uB9AC\uAE30\uB97C \uADF8\uB9CC\uB450\uC5C8\uC2B5\uB2C8\uB2E4 \u2014 " + sent + "\uB098\uBA38\uC9C0 " + remaining + "\uAC1C\uB294 \uC774 PC \uC5D0 \uB0A8\uACA8 \uB450\uC5C8\uC2B5\uB2C8\uB2E4", s);
            }
            // Only when nothing was counted and nothing failed.
            if (s.Total == 0 && s.Failed == 0) return NothingToUpload;
            // When FirstError is blank, the generic scan upload failure text stands in as the
            // reason.
            string err = string.IsNullOrWhiteSpace(s.FirstError) ? ScanUploadFailed : s.FirstError;
            // When nothing failed, nothing was sent, and some files were rejected, only the
            // rejected note is shown. Otherwise the sent count is reported, with any rejected note
            // appended.
            if (s.Failed == 0)
            {
                if (s.Sent == 0 && s.Rejected > 0) return RejectedNote(s.Rejected);
                return WithRejected("올렸습니다 (" + s.Sent + "개)", s);
            }
            // With failures, the sent count decides between plain failure and a mixed result. For
            // example, Sent 3, Failed 1 gives "3개 올렸고 1개는 올리지 못했습니다: " plus err.
            return s.Sent == 0
                ? WithRejected("\uC62C\uB9AC\uC9C0 \uBABB\uD588\uC2B5\uB2C8\uB2E4: " + err, s)
                : WithRejected(s.Sent + "개 올렸고 " + s.Failed + "개는 올리지 못했습니다: " + err, s);
        }

        /// <summary>
        /// A total of zero or less gives the generic uploading text. When done reaches total, the
        /// finished text is returned. Otherwise the position is shown counting from 1.
        /// </summary>
        public static string FixUploadingProgress(int done, int total)
        {
            if (total <= 0) return FixUploading;
            if (done >= total) return "올리기를 마쳤습니다";
            // done is zero-based here. For example, (0, 3) shows "3개 중 1번째", and a negative done
            // also shows 1.
            return "고친 결과를 서버에 올리는 중 — " + total + "개 중 " + (done < 0 ? 1 : done + 1) + "번째";
        }

        /// <summary>
        /// Returns null when the upload finished cleanly with nothing sent and nothing rejected. A
        /// null summary gives FixUploadLater.
        /// </summary>
        public static string FixUploadNote(UploadSummary s)
        {
            if (s == null) return FixUploadLater;
            // Counts as a clean finish only when nothing failed and the run was not cancelled.
            if (s.Failed == 0 && !s.Cancelled)
                return s.Sent > 0 ? WithRejected(FixUploaded, s) : (s.Rejected > 0 ? RejectedNote(s.Rejected) : null);
            // On failure or cancellation, the message says the results stay on this PC. A
            // non-blank FirstError is trimmed, its trailing periods are dropped, and it is
            // embedded in the sentence; otherwise FixUploadLater is used. The rejected note is
            // appended in both cases.
            return string.IsNullOrWhiteSpace(s.FirstError)
                ? WithRejected(FixUploadLater, s)
                : WithRejected("서버에 올리지 못했습니다: " + s.FirstError.Trim().TrimEnd('.') + ". 이 PC 에 남겨 두었고 다음 연결 때 올립니다", s);
        }

        /// <summary>
        /// Six preview items for scan uploads. They are built as an array and copied to a list
        /// wrapped read-only, so callers cannot add or remove entries.
        /// </summary>
        public static readonly ReadOnlyCollection<PreviewAlsoItem> PreviewAlsoScan = new[]
        {
            new PreviewAlsoItem("PC \uC0AC\uC591", "\uC81C\uC870\uC0AC\u00B7\uAE30\uC885\u00B7\uC708\uB3C4\uC6B0 \uBC84\uC804\u00B7CPU\u00B7\uBA54\uBAA8\uB9AC\u00B7\uB4DC\uB77C\uC774\uBE0C \uC5EC\uC720\u00B7\uCD5C\uADFC \uC5C5\uB370\uC774\uD2B8 \uBAA9\uB85D\u00B7\uB514\uC2A4\uD06C \uC885\uB958\u00B7\uCF1C\uC9C4 \uC9C0 \uBA70\uCE60\u00B7\uC2DC\uC791 \uD504\uB85C\uADF8\uB7A8 \uC218"),
            new PreviewAlsoItem("\uAC19\uC740 PC \uB97C \uC54C\uC544\uBCF4\uB294 \uBC88\uD638", "\uBA54\uC778\uBCF4\uB4DC\u00B7\uB79C\uCE74\uB4DC\u00B7\uC708\uB3C4\uC6B0\u00B7\uB514\uC2A4\uD06C \uBC88\uD638"),
            new PreviewAlsoItem("\uC904\uB9C8\uB2E4 \uBD99\uC740 \uD56D\uBAA9 \uBC88\uD638", "\uC2DC\uC791 \uD504\uB85C\uADF8\uB7A8 \uC704\uCE58\u00B7\uC7A5\uCE58 \uBC88\uD638 \uB4F1 (\uC0AC\uC6A9\uC790 \uD3F4\uB354 \uC774\uB984\uC740 \uAC00\uB9BD\uB2C8\uB2E4)"),
            new PreviewAlsoItem("느림 자료", "\uC810\uAC80\uD558\uBA70 1\uBD84 \uB3D9\uC548 \uC7B0 CPU\u00B7\uBA54\uBAA8\uB9AC\u00B7\uB514\uC2A4\uD06C \uC0AC\uC6A9\uB960\uACFC \uB9CE\uC774 \uC4F4 \uD504\uB85C\uADF8\uB7A8 \uC774\uB984 5\uAC1C\uC529"),
            new PreviewAlsoItem("자주 멈춘 프로그램 자세히", "실행 파일 위치(정해진 곳 밖이면 폴더 이름 뺌)·만든 곳·판·예외 코드·오류 부품과 판·멈춘 시각"),
            new PreviewAlsoItem("\uCD5C\uADFC 30\uC77C \uC124\uCE58\u00B7\uC81C\uAC70\u00B7\uC5C5\uB370\uC774\uD2B8", "\uD504\uB85C\uADF8\uB7A8 \uC774\uB984\u00B7\uD310\u00B7\uB9CC\uB4E0 \uACF3\uACFC \uB0A0\uC9DC, \uC708\uB3C4\uC6B0 \uC5C5\uB370\uC774\uD2B8 \uC774\uB984 (\uCD5C\uADFC \uAC83\uBD80\uD130 40\uAC74)"),
        }.ToList().AsReadOnly();

        /// <summary>
        /// Two preview items for fix uploads, wrapped read-only the same way as PreviewAlsoScan.
        /// </summary>
        public static readonly ReadOnlyCollection<PreviewAlsoItem> PreviewAlsoFix = new[]
        {
            new PreviewAlsoItem("\uB418\uB3CC\uB9AC\uAE30 \uC694\uC57D", "\uACE0\uCE5C \uD56D\uBAA9 \uC774\uB984"),
            new PreviewAlsoItem("\uC774 \uD504\uB85C\uADF8\uB7A8 \uAE30\uB85D\uC758 \uB05D\uBD80\uBD84", "\uC0AC\uC6A9\uC790 \uD3F4\uB354 \uC774\uB984\uC740 \uAC00\uB9BD\uB2C8\uB2E4"),
        }.ToList().AsReadOnly();
    }
}
