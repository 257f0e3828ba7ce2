/*
 * Derives every on-screen text, button state, card count and row list from the current state, as
 * static functions that touch no window. Findings become sorted RowView lists through Rows and
 * RowFor; WithPerfRows splices in slow-PC rows, and AfterFix puts this run's fix results above the
 * rescanned rows. Summarize and FilterRows share OnCard and IsHandled, so a card's count and the
 * rows its filter shows always agree. IsFixed, ResultTag and ResultTone classify fix results in
 * one order, and RunSummary counts them against the plan. Headers, banners and buttons derive from
 * the check-only flag, the lock and the Busy value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PCSolver.Core
{
    /// <summary>
    /// 화면에 보이는 글과 상태를 지금 상태에서 끌어낸다 — 창 없이 시험할 수 있도록 모두 순수 함수다.
    /// </summary>
    public static class ScreenState
    {
        /// <summary>머리말의 고객 줄 — 맺은 연결이 없으면 null.</summary>
        public static string CustomerLineFor(PairResult pair)
        {
            // A missing or failed pair yields null so the header line is hidden; a blank customer
            // name shows a placeholder, and the tech part is added only when a tech name is
            // present.
            if (pair == null || !pair.Ok) return null;
            string customer = string.IsNullOrWhiteSpace(pair.CustomerName) ? "이름 없음" : pair.CustomerName.Trim();
            return "고객: " + customer
                + (string.IsNullOrWhiteSpace(pair.TechName) ? "" : " (기사 " + pair.TechName.Trim() + ")");
        }

        /// <summary>
        /// 올린 점검에 서버가 준 같은 PC 판정 줄 — 「same」 이면 지난 방문을 붙이고, 다른 고객으로도
        /// 기록된 PC 면 이름 없이 휴대폰에서 보라고만 한다. 보일 것이 없으면 null.
        /// </summary>
        public static string MatchLine(UploadAnswer a)
        {
            if (a == null || !a.Ok) return null;
            string line = null;
            // A last-visit text is appended only on a "same" match.
            if (a.Match == "same")
                line = "같은 PC 확인됨" + (string.IsNullOrEmpty(a.LastVisitText) ? "" : " — " + a.LastVisitText);
            // The other-customer notice gives no name or count; it stands alone or goes on a
            // second line after the same-PC line.
            if (a.OtherCustomerCount > 0)
            {
                const string other = "이 PC 는 전에 다른 고객으로 기록돼 있습니다 — 휴대폰에서 확인하세요";
                line = line == null ? other : line + "\n" + other;
            }
            return line;
        }

        /// <summary>연결 창 머리 줄 — 누구와 연결됐는지.</summary>
        public static string PairTargetLine(PairResult pair)
        {
            // Unlike CustomerLineFor, a missing or failed pair still gets the plain connected text
            // instead of null.
            if (pair == null || !pair.Ok) return "연결됐습니다";
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(pair.ShopName)) parts.Add(pair.ShopName.Trim());
            if (!string.IsNullOrWhiteSpace(pair.CustomerName)) parts.Add("고객 " + pair.CustomerName.Trim());
            if (!string.IsNullOrWhiteSpace(pair.TechName)) parts.Add("기사 " + pair.TechName.Trim());
            return parts.Count == 0 ? "연결됐습니다" : "연결됐습니다 — " + string.Join(" · ", parts);
        }

        public static string SeverityText(Severity s)
        {
            // Any severity that is neither Danger nor Caution reads as normal.
            return s == Severity.Danger ? "위험" : (s == Severity.Caution ? "주의" : "정상");
        }

        /// <summary>
        /// The ordinal comparer makes lookups case-sensitive, so a kind differing only in case
        /// falls through to its raw name.
        /// </summary>
        private static readonly Dictionary<string, string> KindTexts = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { FixKinds.RunEntryOff, "시작 프로그램 끄기" },
            { FixKinds.TaskOff, "예약 작업 끄기" },
            { FixKinds.Uninstall, "프로그램 지우기" },
            { FixKinds.ExtBlock, "확장 기능 막기" },
            { FixKinds.DefenderScan, "윈도우 백신 검사" },
            { FixKinds.BrowserReset, "브라우저 설정 초기화 안내" },
            { FixKinds.PrinterPort, "프린터 연결 다시 잡기" },
            { FixKinds.PrinterCopyDelete, "프린터 사본 지우기" },
            { FixKinds.SpoolClear, "인쇄 대기열 비우기" },
            { FixKinds.DnsReset, "DNS 자동으로 되돌리기" },
            { FixKinds.HostsClean, "hosts 파일 줄 끄기" },
            { FixKinds.ProxyOff, "프록시 끄기" },
            { FixKinds.PolicyRemove, "브라우저 정책 풀기" },
        };

        /// <summary>모르는 종류는 그 이름을 그대로 보인다.</summary>
        public static string FixKindText(string fixKind)
        {
            string text;
            // A null kind shows as an empty string.
            return fixKind != null && KindTexts.TryGetValue(fixKind, out text) ? text : (fixKind ?? "");
        }

        // ---- 고친 결과 한 줄 ------------------------------------------------

        /// <summary>고쳤고, 확인할 일도 없고, 다시 살펴봐도 남아 있지 않은 결과만 「고침」이다.</summary>
        public static bool IsFixed(FixResult r)
        {
            // A result marked Ok still fails this test if it needs attention or its message
            // carries the still-there prefix.
            return r != null && r.Ok && !r.NeedsAttention && !StillThere(r);
        }

        private static bool StillThere(FixResult r)
        {
            // The still-there state is read only from the message prefix, compared ordinally.
            return r.Message != null && r.Message.StartsWith(FixRunner.StillThereMessage, StringComparison.Ordinal);
        }

        private static string ResultTag(FixResult r)
        {
            // Ok-with-attention is checked first, so such a result is tagged as needing a check,
            // never as failed; a null result falls through to not fixed.
            if (r != null && r.Ok && r.NeedsAttention) return "확인 필요";
            return IsFixed(r) ? "고침" : "못 고침";
        }

        private static RowTone ResultTone(FixResult r)
        {
            if (IsFixed(r)) return RowTone.Fixed;
            // Null results and still-there results get the failed tone.
            return r != null && r.Ok && r.NeedsAttention ? RowTone.Guide : RowTone.Failed;
        }

        /// <summary>「고침 — 글」 꼴. 고쳤지만 다시 살펴보니 그대로인 것은 「못 고침」. 글이 없으면 머리말만.</summary>
        public static string ResultText(FixResult r)
        {
            var msg = r == null ? null : r.Message;
            // Example: an Ok result with message " 꺼짐 " gives "고침 — 꺼짐"; a blank message gives the
            // tag alone.
            return ResultTag(r) + (string.IsNullOrWhiteSpace(msg) ? "" : " — " + msg.Trim());
        }

        /// <summary>이번 고치기를 한 줄로 — 하지 못하고 그만둔 것도 센다.</summary>
        public static string RunSummary(List<PlannedFix> plan, List<FixResult> results)
        {
            var rs = results ?? new List<FixResult>();
            int fixedCount = rs.Count(IsFixed);
            int attention = rs.Count(r => r != null && r.Ok && r.NeedsAttention);
            // Failed is the remainder, so null entries and still-there results are counted as not
            // fixed.
            int failed = rs.Count - fixedCount - attention;
            // Plan steps beyond the result count were cancelled; Math.Max keeps this at zero if
            // there are more results than planned steps. Example: plan 5, results 3 (one of each
            // kind) gives "고침 1건 · 확인 필요 1건 · 못 고침 1건 · 그만둬서 하지 않음 2건".
            int notRun = Math.Max(0, (plan == null ? 0 : plan.Count) - rs.Count);
            var parts = new List<string>();
            if (fixedCount > 0) parts.Add("고침 " + fixedCount + "건");
            if (attention > 0) parts.Add("확인 필요 " + attention + "건");
            if (failed > 0) parts.Add("못 고침 " + failed + "건");
            if (notRun > 0) parts.Add("그만둬서 하지 않음 " + notRun + "건");
            return parts.Count == 0 ? "고친 것이 없습니다" : "고치기 끝 — " + string.Join(" · ", parts);
        }

        // ---- 머리줄·잠금 ----------------------------------------------------

        private const string CheckOnlyReason = "관리자 권한 없이 실행해 점검만 합니다 — 고치려면 프로그램을 다시 실행해 관리자 권한 요청에 [예] 를 눌러 주세요";

        public static string HeaderSecondLine(bool checkOnly, DateTimeOffset? atKst)
        {
            var mode = checkOnly ? "점검만 (관리자 권한 없음)" : "점검 · 고치기";
            // With no scan time only the mode shows.
            return atKst == null ? mode : "점검 " + Kst.Format(atKst.Value) + " · " + mode;
        }

        /// <summary>알릴 것이 없으면 null.</summary>
        public static string HeaderThirdLine(bool checkOnly, bool otherAccount)
        {
            // The other-account warning wins over the check-only reason, so only one of them
            // shows.
            if (otherAccount) return "지금 로그인한 사용자와 다른 계정으로 실행했습니다 — 그 사용자의 시작 프로그램 · 브라우저는 다 살피지 못했을 수 있습니다";
            return checkOnly ? CheckOnlyReason : null;
        }

        /// <summary>점검만 하는 때에는 머리줄이 알리므로 띠를 내지 않는다. 잠기지 않았으면 null.</summary>
        public static string LockBanner(bool checkOnly, bool isLocked, string lockReason)
        {
            if (checkOnly || !isLocked) return null;
            // A blank lock reason falls back to the data folder's standard lock message.
            return string.IsNullOrWhiteSpace(lockReason) ? DataDir.LockedMessage : lockReason;
        }

        // ---- 단추 ------------------------------------------------------------

        private const string BusyTip = "하던 일이 끝난 뒤 누를 수 있습니다";

        public static ButtonState Buttons(bool checkOnly, bool isLocked, string lockReason, Busy busy, int fixableCount)
        {
            // The check-only reason outranks the lock reason; a null here means fixing is allowed.
            string blocked = checkOnly ? CheckOnlyReason
                : (isLocked ? (string.IsNullOrWhiteSpace(lockReason) ? DataDir.LockedMessage : lockReason) : null);
            bool idle = busy == Busy.Idle;
            // Rescan and the menu need only idleness; fix and undo also need no block, and fix-all
            // also needs at least one fixable item. Cancel is offered only while scanning or
            // fixing. Each tip shows the block reason first, then the busy note, then the normal
            // text.
            bool canFix = blocked == null && idle;
            return new ButtonState
            {
                CanRescan = idle,
                CanFixAll = canFix && fixableCount > 0,
                CanFixRow = canFix,
                CanUndo = canFix,
                CanCancel = busy == Busy.Scanning || busy == Busy.Fixing,
                CanOpenMenu = idle,
                FixBlockedReason = blocked,
                FixAllTip = blocked ?? (!idle ? BusyTip : (fixableCount > 0
                    ? "고칠 수 있는 " + fixableCount + "건을 고칩니다 — 누르면 무엇을 하는지 먼저 보여 드립니다"
                    : "고칠 수 있는 항목이 없습니다")),
                FixRowTip = blocked ?? (!idle ? BusyTip : "누르면 무엇을 하는지 먼저 보여 드립니다"),
                UndoTip = blocked ?? (!idle ? BusyTip : "지난번 고친 것을 되돌립니다"),
            };
        }

        /// <summary>자료 폴더를 믿지 못하면 올리지도 않으므로 연결도 막는다.</summary>
        public static bool CanPair(Busy busy, bool fixingLocked)
        {
            // Busy or locked both disable pairing.
            return busy == Busy.Idle && !fixingLocked;
        }

        public static string PairTip(Busy busy, bool fixingLocked, string lockedReason, bool isPaired)
        {
            // The lock message outranks the busy states, and uploading gets its own tip ahead of
            // other busy states.
            if (fixingLocked) return UploadTexts.PairBlockedLocked(lockedReason);
            if (busy == Busy.Uploading) return UploadTexts.PairTipUploading;
            if (busy != Busy.Idle) return UploadTexts.PairTipBusy;
            return isPaired ? UploadTexts.PairTipPaired : UploadTexts.PairTip;
        }

        /// <summary>멈출 수 없는 일이 도는 동안 창을 닫지 못하는 까닭. 닫아도 되면 null(점검은 창이 그만두게 한다).</summary>
        public static string CloseBlockedReason(Busy busy)
        {
            // Scanning and idle return null, so closing is allowed then.
            switch (busy)
            {
                case Busy.Fixing: return "고치는 중에는 닫을 수 없습니다 — 끝날 때까지 기다려 주세요";
                case Busy.Undoing: return "되돌리는 중에는 닫을 수 없습니다 — 끝날 때까지 기다려 주세요";
                case Busy.Uploading: return "고친 결과를 남기고 올리는 중입니다 — 끝난 뒤 닫아 주세요";
                default: return null;
            }
        }

        // ---- 진행 ------------------------------------------------------------

        /// <summary>모르는 합(total ≤ 0, done &lt; 0)은 0%가 아니라 모름으로 보인다. 값은 백분율.</summary>
        public static ProgressBarValue BarFor(int done, int total)
        {
            // A zero total or negative done gives an indeterminate bar.
            if (total <= 0 || done < 0) return new ProgressBarValue(0, 100, false);
            // Done is clamped to total, so done 7 of 4 shows 100; done 1 of 3 shows about 33.3.
            return new ProgressBarValue(Math.Min(done, total) * 100.0 / total, 100, true);
        }

        /// <summary>몇 번째 칸인지는 1부터 센다 — done=0 이면 첫째 칸을 하는 중.</summary>
        private static string Step(string doing, string unit, int done, int total, string label)
        {
            // Example: done 0, total 5, unit "가지", label " DNS " gives "… — 5가지 중 1번째: DNS"; a
            // negative done also shows the first step.
            return doing + " — " + total + unit + " 중 " + (done < 0 ? 1 : done + 1) + "번째"
                + (string.IsNullOrWhiteSpace(label) ? "" : ": " + label.Trim());
        }

        public static string ScanProgressText(int done, int total, string label)
        {
            if (total <= 0) return "점검하는 중…";
            // Once every step is counted, the text switches to the judging phase instead of an
            // out-of-range step number.
            if (done >= total) return "살펴본 내용을 판단하는 중…";
            return Step("점검하는 중", "가지", done, total, label);
        }

        public static string FixProgressText(int done, int total, string label)
        {
            if (total <= 0) return "고치는 중…";
            // Reaching the total announces the recheck that follows fixing.
            if (done >= total) return "고치기를 마쳤습니다 — 고쳐졌는지 다시 살펴봅니다";
            return Step("고치는 중", "건", done, total, label);
        }

        public static string RecheckProgressText(int done, int total, string label)
        {
            if (total <= 0) return "고쳐졌는지 다시 살펴보는 중…";
            if (done >= total) return "다시 살펴본 내용을 판단하는 중…";
            return Step("고쳐졌는지 다시 살펴보는 중", "가지", done, total, label);
        }

        /// <summary>검사·지우기처럼 몇 분씩 걸릴 수 있는 고치기.</summary>
        public static bool IsLongFix(string fixKind)
        {
            // Only these two kinds get the long-wait notice.
            return fixKind == FixKinds.DefenderScan || fixKind == FixKinds.Uninstall;
        }

        /// <summary>진행 글 뒤에 지난 시간을 붙인다 — 오래 걸리는 일이면 기다려 달라고 한다.</summary>
        public static string FixStripText(string text, bool isLong, TimeSpan elapsed)
        {
            var line = (text ?? "") + " (" + AiTexts.Elapsed(elapsed) + ")";
            return isLong ? line + " — 오래 걸릴 수 있습니다. 끝날 때까지 기다려 주세요" : line;
        }

        public static bool FixStripVisible(Busy busy)
        {
            // The strip shows only while fixing or uploading.
            return busy == Busy.Fixing || busy == Busy.Uploading;
        }

        public static string UndoingText(TimeSpan elapsed)
        {
            return "되돌리는 중… (" + AiTexts.Elapsed(elapsed) + ")";
        }

        // ---- 요약 카드·거르기 -----------------------------------------------

        private static bool IsProblem(Finding f)
        {
            // Ok findings are never problems, so no card counts them.
            return f != null && f.Severity != Severity.Ok;
        }

        private static bool OnCard(SummaryCard card, Finding f)
        {
            if (!IsProblem(f)) return false;
            // Adware and printer cards count any non-Ok finding in their category, so a Danger
            // adware finding is counted on both the Danger and Adware cards.
            switch (card)
            {
                case SummaryCard.Danger: return f.Severity == Severity.Danger;
                case SummaryCard.Caution: return f.Severity == Severity.Caution;
                case SummaryCard.Adware: return f.Category == Category.Adware;
                case SummaryCard.Printer: return f.Category == Category.Printer;
                default: return false;
            }
        }

        /// <summary>
        /// 카드 수는 아직 처리하지 않은 줄만 센다. 이번에 살피지 못한 갈래의 카드는 수 대신 「모름」.
        /// </summary>
        public static SummaryCounts Summarize(List<Finding> current, HandledLines handled, List<Category> unread)
        {
            var all = (current ?? new List<Finding>()).Where(f => f != null).ToList();
            var missed = unread ?? new List<Category>();
            // Card numbers count only unhandled findings.
            Func<SummaryCard, string> text = card => all.Count(f => OnCard(card, f) && !IsHandled(handled, f)).ToString();
            Func<SummaryCard, string> note = card =>
            {
                var parts = new List<string>();
                // The note reports how many handled findings were left out of the count.
                int done = all.Count(f => OnCard(card, f) && IsHandled(handled, f));
                if (done > 0) parts.Add("고친 " + done + "건은 뺐습니다");
                // Only the Danger and Caution notes warn that categories went unread, since either
                // could hide more findings.
                if ((card == SummaryCard.Danger || card == SummaryCard.Caution) && missed.Count > 0)
                    parts.Add("살피지 못한 갈래가 있어 더 있을 수 있습니다");
                return string.Join(" · ", parts);
            };
            var c = new SummaryCounts
            {
                DangerText = text(SummaryCard.Danger), DangerNote = note(SummaryCard.Danger),
                CautionText = text(SummaryCard.Caution), CautionNote = note(SummaryCard.Caution),
                AdwareText = text(SummaryCard.Adware), AdwareNote = note(SummaryCard.Adware),
                PrinterText = text(SummaryCard.Printer), PrinterNote = note(SummaryCard.Printer),
            };
            // An unread category replaces that card's count and note, so zero is never shown for
            // something not checked.
            if (missed.Contains(Category.Adware)) { c.AdwareText = "모름"; c.AdwareNote = "이번 점검에서 살피지 못했습니다"; }
            if (missed.Contains(Category.Printer)) { c.PrinterText = "모름"; c.PrinterNote = "이번 점검에서 살피지 못했습니다"; }
            return c;
        }

        private static bool IsHandled(HandledLines handled, Finding f)
        {
            // A null handled set means nothing is handled.
            return handled != null && handled.Contains(f.Id);
        }

        /// <summary>같은 카드를 한 번 더 누르면 거르기를 푼다.</summary>
        public static SummaryCard NextFilter(SummaryCard current, SummaryCard clicked)
        {
            // Clicking the active card gives None, which clears the filter.
            return clicked == current ? SummaryCard.None : clicked;
        }

        /// <summary>카드가 세는 줄만 남긴다 — 고친 줄·안내 줄은 뺀다. 줄에 Finding 이 없으면 id 로 찾는다.</summary>
        public static List<RowView> FilterRows(List<RowView> rows, List<Finding> current, HandledLines handled, SummaryCard filter)
        {
            var list = (rows ?? new List<RowView>()).Where(r => r != null).ToList();
            // With no filter every non-null row stays, including fixed and guide rows.
            if (filter == SummaryCard.None) return list;
            return list.Where(r =>
            {
                // Fixed and guide rows are dropped under any filter, while failed rows stay if
                // their finding still counts on the card.
                if (r.Tone == RowTone.Fixed || r.Tone == RowTone.Guide) return false;
                // A row without its Finding is matched by id; if no match is found OnCard rejects
                // it.
                var f = r.Finding ?? (current ?? new List<Finding>()).FirstOrDefault(x => x != null && x.Id == r.FindingId);
                return OnCard(filter, f) && !IsHandled(handled, f);
            }).ToList();
        }

        // ---- 줄 ----------------------------------------------------------------

        /// <summary>고칠 방법이 있고 아직 처리하지 않은 것.</summary>
        public static List<Finding> Fixable(List<Finding> current, HandledLines handled)
        {
            // Severity is not checked: any unhandled finding with a fix kind is fixable.
            return (current ?? new List<Finding>())
                .Where(f => f != null && !string.IsNullOrWhiteSpace(f.FixKind) && !IsHandled(handled, f)).ToList();
        }

        /// <summary>처리하지 않은 위험·주의 줄이 하나도 없을 때.</summary>
        public static bool NothingToFixToShow(List<Finding> current, HandledLines handled)
        {
            // True when every non-Ok finding is handled, or there are none.
            return !(current ?? new List<Finding>()).Any(f => IsProblem(f) && !IsHandled(handled, f));
        }

        public static string NothingToFixText(int collectorErrorCount)
        {
            return collectorErrorCount > 0
                ? "살펴본 곳에서는 고칠 것이 없습니다 — 다만 " + collectorErrorCount + "곳은 살피지 못했습니다 (위 알림을 보세요)"
                : "고칠 것이 없습니다 — 살펴본 곳에서는 문제가 보이지 않았습니다";
        }

        private static int Rank(Severity s)
        {
            // Danger 0, Caution 1, everything else 2; lower sorts first.
            return s == Severity.Danger ? 0 : (s == Severity.Caution ? 1 : 2);
        }

        private static RowView RowFor(Finding f, HandledLines handled)
        {
            // The handled record's fix kind decides whether a handled line shows as guide or
            // fixed.
            var kind = handled == null ? null : handled.KindOf(f.Id);
            bool done = IsHandled(handled, f);
            // 처리한 줄 가운데 다시 점검에도 일부러 남는 종류(검사 · 안내)는 안내로 둔다.
            var tone = !done ? (f.Severity == Severity.Danger ? RowTone.Danger : (f.Severity == Severity.Caution ? RowTone.Caution : RowTone.Ok))
                : (FixRunner.StaysVisibleInRescan(kind) ? RowTone.Guide : RowTone.Fixed);
            // Unhandled lines show their severity word; handled lines show either the check-needed
            // or fixed word, matching the tone.
            return new RowView
            {
                FindingId = f.Id,
                Finding = f,
                Tone = tone,
                Level = !done ? SeverityText(f.Severity) : (tone == RowTone.Guide ? "확인 필요" : "고침"),
                Title = f.Title ?? "",
                Screens = WinScreens.Find((f.Title ?? "") + "\n" + (f.Detail ?? "")),
                CanFix = !done && !string.IsNullOrWhiteSpace(f.FixKind),
            };
        }

        /// <summary>위험 → 주의 → 정상 차례. 같은 단계는 받은 차례 그대로.</summary>
        public static List<RowView> Rows(List<Finding> current, HandledLines handled)
        {
            // OrderBy is stable, so findings of equal rank keep their incoming order.
            return (current ?? new List<Finding>()).Where(f => f != null)
                .OrderBy(f => Rank(f.Severity)).Select(f => RowFor(f, handled)).ToList();
        }

        private static bool IsPerf(string id)
        {
            return id != null && id.StartsWith("perf:", StringComparison.Ordinal);
        }

        /// <summary>
        /// 다 잰 느림 줄을 지금 줄 사이에 끼운다 — 다른 줄과 펼친 줄은 그대로 둔다.
        /// 느림 줄은 그보다 가벼운 단계의 첫 줄 앞에 들어간다.
        /// </summary>
        public static List<RowView> WithPerfRows(List<RowView> rows, List<Finding> current, HandledLines handled)
        {
            // Existing perf rows are removed first, so calling this again replaces them instead of
            // adding duplicates.
            var list = (rows ?? new List<RowView>()).Where(r => r != null && !IsPerf(r.FindingId)).ToList();
            foreach (var row in Rows((current ?? new List<Finding>()).Where(f => f != null && IsPerf(f.Id)).ToList(), handled))
            {
                int rank = Rank(row.Finding.Severity);
                // Each perf row goes before the first live, unhandled row of lighter rank.
                // Example: a Caution perf row into Danger, Caution, Ok lands before the Ok row.
                // Perf rows arrive sorted, so equal-rank perf rows keep their order.
                int at = list.FindIndex(r => r.Finding != null && !IsHandled(handled, r.Finding)
                    && r.Tone != RowTone.Fixed && r.Tone != RowTone.Failed && r.Tone != RowTone.Guide
                    && Rank(r.Finding.Severity) > rank);
                // When no lighter row exists, the perf row goes at the end.
                list.Insert(at < 0 ? list.Count : at, row);
            }
            return list;
        }

        /// <summary>
        /// 고친 뒤의 줄 — 이번에 한 일의 결과 줄이 맨 위에, 그 밑에 다시 점검한 결과(없으면 전의 줄)가 온다.
        /// results[i] 는 plan[i] 의 결과이고, 그만둬서 하지 않은 일은 결과가 없다.
        /// </summary>
        public static List<RowView> AfterFix(List<RowView> rows, List<PlannedFix> plan, List<FixResult> results,
            List<Finding> rescanned, HandledLines handled)
        {
            // Without a rescan the previous rows are reused below the results.
            var rest = rescanned != null ? Rows(rescanned, handled)
                : (rows ?? new List<RowView>()).Where(r => r != null).ToList();
            var top = new List<RowView>();
            var rs = results ?? new List<FixResult>();
            // The index is bounded by both lists, so cancelled steps without results are skipped.
            for (int i = 0; i < rs.Count && plan != null && i < plan.Count; i++)
            {
                var r = rs[i];
                var f = plan[i] == null ? null : plan[i].Finding;
                if (r == null || f == null) continue;
                var old = rest.FirstOrDefault(x => x.FindingId == f.Id);
                // Removing the matching row keeps a finding from showing both as a result and as a
                // plain row.
                rest.Remove(old);
                // 다시 점검에 남은 줄이면 그 새 Finding 을 잡아 다시 고칠 수 있게 한다.
                var live = old != null && old.Finding != null ? old.Finding : f;
                var tone = ResultTone(r);
                top.Add(new RowView
                {
                    FindingId = f.Id,
                    Finding = live,
                    Tone = tone,
                    Level = ResultTag(r),
                    Title = (f.Title ?? "") + (string.IsNullOrWhiteSpace(r.Message) ? "" : " — " + r.Message.Trim()),
                    Screens = old != null ? old.Screens : WinScreens.Find((f.Title ?? "") + "\n" + (f.Detail ?? "")),
                    CanFix = tone == RowTone.Failed && !IsHandled(handled, live) && !string.IsNullOrWhiteSpace(live.FixKind),
                });
            }
            // Rows not touched by this run follow the result rows.
            top.AddRange(rest);
            return top;
        }

        // ---- 되돌리기 창 ------------------------------------------------------

        /// <summary>
        /// 되돌리기 창의 한 줄. 표는 속성 이름을 머리글로 스스로 칸을 만들므로 보일 칸만 속성이고,
        /// 기록은 칸이 되지 않도록 필드로 둔다.
        /// </summary>
        public class UndoRow
        {
            public UndoRecord Record;
            public string 고친때 { get; set; }
            public string 한일 { get; set; }
            public string 항목 { get; set; }
        }

        /// <summary>아직 되돌리지 않은 기록만, 받은 차례(새것 먼저) 그대로.</summary>
        public static List<UndoRow> UndoRows(List<UndoRecord> records)
        {
            // Undone records are dropped, and the rest keep their incoming order.
            return (records ?? new List<UndoRecord>()).Where(r => r != null && !r.Undone)
                .Select(r => new UndoRow
                {
                    Record = r,
                    고친때 = Kst.Format(r.AtKst),
                    한일 = FixKindText(r.FixKind),
                    항목 = r.FindingTitle ?? "",
                }).ToList();
        }
    }
}
