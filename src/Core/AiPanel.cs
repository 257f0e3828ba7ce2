using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PCSolver.Core
{
    /// <summary>
    /// Phone AI diagnosis — what the AI panel in the result window shows for one
    /// diagnosis state: the status sentence, the progress steps, the answer with its
    /// candidate causes, and the feedback line.
    /// </summary>
    public class AiPanelModel
    {
        public string? StatusText { get; set; }
        public bool HasAnswer { get; set; }
        public string? PreviousNote { get; set; }   // the answer shown is an older one — goes before the answer
        public string? Summary { get; set; }        // AI's one line, the first line of the answer
        public List<AiPointView> Points { get; set; } = new List<AiPointView>();

        // The confidence line, the band for a low-confidence (추정) answer, and the review line.
        public bool HasPoints => Points.Count > 0;
        public string? ConfidenceText { get; set; }
        public string? ConfidenceBand { get; set; }
        public string? ReviewText { get; set; }
        public List<AiCandidateView> Candidates { get; set; } = new List<AiCandidateView>();

        // Progress: which step is on now and the list of steps — whole, with the current
        // step marked. Empty when there is no diagnosis state (HasSteps = false).
        public List<AiStepView> Steps { get; set; } = new List<AiStepView>();
        public int Step { get; set; }
        public bool HasSteps => Steps.Count > 0;

        /// <summary>
        /// The steps flow as one line — step → step; null when there are no steps.
        /// </summary>
        public string? StepsLine => HasSteps ? string.Join(" → ", Steps.Select(x => x!.Name)) : null;
        public DateTimeOffset? Since { get; set; }  // since — when the current state began
        public bool TickElapsed { get; set; }       // does the elapsed clock run

        // One feedback line. Never forced. A question sentence, the choices with the
        // current one marked, the note under 'other', and where and when it was given.
        public bool ShowFeedback { get; set; }
        public string? FeedbackQuestion { get; set; }
        public List<AiFeedbackOption> FeedbackOptions { get; set; } = new List<AiFeedbackOption>();
        public string? FeedbackChoice { get; set; }
        public string? FeedbackOtherText { get; set; }
        public string? FeedbackWhere { get; set; }

        public AiPanelModel() { }
    }

    /// <summary>One step in the diagnosis progress — number · name · done · current.</summary>
    public class AiStepView
    {
        public int Number { get; set; }
        public string? Name { get; set; }
        public bool Done { get; set; }
        public bool Current { get; set; }

        /// <summary>How it is seen — step one just the name, step two on flows 「→ name」.</summary>
        public string Display => Number <= 1 ? Name! : "→ " + Name;

        public AiStepView() { }
    }

    /// <summary>
    /// One point of the answer — either something the AI actually read off this PC
    /// or only a likely explanation.
    /// </summary>
    public class AiPointView
    {
        public string? Text { get; set; }
        public bool Seen { get; set; }

        /// <summary>The line as it is read, with a bullet.</summary>
        public string Bullet => "• " + Text;

        /// <summary>Next to the line — 확인됨 for a reading that came off this PC, 추정 for a guess.</summary>
        public string Tag => Seen ? "확인됨" : "추정";

        public AiPointView() { }
    }

    /// <summary>
    /// A candidate cause as the panel shows it — rank, cause, why, facts and guesses,
    /// how likely, how to check, steps, parts, evidence, whether this PC has a fix the
    /// user can run right now (FixFinding), and the screens to get to (Screens).
    /// </summary>
    public class AiCandidateView
    {
        public string? RankText { get; set; }         // 1. / 2. — as in the app
        public string? Title { get; set; }            // cause sentence only
        public string? Why { get; set; }              // why, first sentence only
        public List<string> Facts { get; set; } = new List<string>();
        public List<string> Guesses { get; set; } = new List<string>();

        /// <summary>
        /// Headings on every candidate — facts AI read itself apart from guesses ("자료로 확인된 것" /
        /// "짐작 · 자료로는 모르는 것").
        /// </summary>
        public bool HasFacts => Facts.Count > 0;
        public bool HasGuesses => Guesses.Count > 0;

        /// <summary>
        /// The plain "why" line draws only when the AI did not sort facts and guesses —
        /// when it did (HasFacts or HasGuesses) those lines take its place.
        /// </summary>
        public bool HasWhy => !string.IsNullOrWhiteSpace(Why) && !HasFacts && !HasGuesses;
        /// <summary>
        /// One bullet per line, joined by newlines; an empty list gives an empty string, and the
        /// label is hidden by HasFacts.
        /// </summary>
        public string FactsText => string.Join("\n", Facts.Select(x => "• " + x));
        public string GuessesText => string.Join("\n", Guesses.Select(x => "• " + x));
        public string FactsLabel => "자료로 확인된 것";
        public string GuessesLabel => "짐작 · 자료로는 모르는 것";
        public string? HowToCheck { get; set; }       // how to check, trimmed
        public string? Likelihood { get; set; }       // a word of likelihood — shown small
        public bool HasLikelihood => !string.IsNullOrEmpty(Likelihood);
        public List<string> Steps { get; set; } = new List<string>();
        public List<WinScreen> Screens { get; set; } = new List<WinScreen>();
        public bool HasScreens => Screens.Count > 0;

        // 확인하는 법 — the line draws only when the phone view gave a usable one, so
        // the panel never shows an empty label.
        public bool HasHowToCheck => !string.IsNullOrWhiteSpace(HowToCheck);

        /// <summary>The whole steps, so the user sees what the AI asks before the buttons.</summary>
        public bool HasSteps => Steps.Count > 0;

        /// <summary>The evidence lines the AI gave, blank ones dropped.</summary>
        public List<string> Evidence { get; set; } = new List<string>();

        /// <summary>
        /// Parts — what the fix takes and roughly how much.
        /// </summary>
        public bool HasParts => !string.IsNullOrWhiteSpace(Parts);

        // Label lines for the panel.
        public string HowToCheckLine => "확인하는 법 — " + HowToCheck;
        public string StepsLine => "할 일\n" + StepsText;
        public string? PartsLine => HasParts ? AiTexts.Parts(Parts!) : null;

        /// <summary>What the user may do about this candidate on this PC — null when there is nothing to do here.</summary>
        public Finding? FixFinding { get; set; }
        public bool HasFix => FixFinding != null;

        public string? FixText =>
            FixFinding == null ? null : AiTexts.FixButton(FixFinding.FixLabel);

        /// <summary>How to do it — the steps numbered, one per line.</summary>
        public string? StepsText { get; set; }
        public string? Parts { get; set; }

        public AiCandidateView() { }
    }

    /// <summary>One choice on the feedback line — Text is the user-facing label, Choice what the server keeps, Selected the current one.</summary>
    public class AiFeedbackOption
    {
        public string? Text { get; set; }
        public string? Choice { get; set; }
        public bool Selected { get; set; }
    }

    public static class AiPanel
    {
        /// <summary>
        /// Turns one diagnosis view into the panel model, with no note of the window's own.
        /// </summary>
        public static AiPanelModel Build(DiagnosisView? v, IReadOnlyList<Finding>? current,
                                         ISet<string>? handled, bool paired)
        {
            return Build(v, current, handled, paired, null);
        }

        /// <summary>
        /// The same build, with the sentence the window sets the panel to when there is
        /// no answer — offline, a request that did not reach the server. The note, when
        /// given, takes the place of the status sentence.
        /// </summary>
        public static AiPanelModel Build(DiagnosisView? v, IReadOnlyList<Finding>? current,
                                         ISet<string>? handled, bool paired, string? note)
        {
            var m = new AiPanelModel();
            if (v == null)
            {
                // With no view there is no answer, no steps and no feedback; only the status
                // sentence is set.
                m.StatusText = note ?? (paired
                    ? "[서버에 올리기] 로 이 점검을 올리면 AI 가 살펴봅니다"   // panel whisper
                    : "휴대폰과 연결해 올리면 AI 가 살펴봅니다");              // panel whisper
                return m;
            }

            // A note from the window replaces the state sentence; the steps and answer are still
            // built from v.
            m.StatusText = note ?? StateText(v);
            var t = AiTexts.Steps(v.State);
            m.Step = t.Item1;
            for (int i = 0; i < t.Item2.Length; i++)
            {
                m.Steps.Add(new AiStepView
                {
                    Number = i + 1, Name = t.Item2[i],
                    Done = i + 1 < t.Item1,         // steps before the current one
                    Current = i + 1 == t.Item1,
                });
            }
            m.Since = ParseSince(v.Since);
            // The clock stops once the state is final, even if Since is still set.
            m.TickElapsed = IsInProgress(v.State) && m.Since != null;

            var a = v.Answer;
            if (a == null) return m;
            m.HasAnswer = true;
            // PendingNew means a newer diagnosis is on its way; the note tells the user that the
            // answer below is the older one, and whether the newer one failed.
            if (v.PendingNew != null)
                m.PreviousNote = v.PendingNew.State == "failed"
                    ? "새 진단을 받지 못해 이전 진단을 보여 드립니다"               // panel whisper
                    : "아래는 이전 진단입니다. 새 진단이 끝나면 바뀝니다.";           // panel whisper
            m.Summary = string.IsNullOrWhiteSpace(a.Summary) ? null : a.Summary!.Trim();
            foreach (var p in a.Points ?? new List<AiPoint?>())
                if (p != null && !string.IsNullOrWhiteSpace(p.Text))
                    m.Points.Add(new AiPointView { Text = p.Text!.Trim(), Seen = p.Seen });
            // A low-confidence answer sets only the band and leaves ConfidenceText null, so the
            // panel never shows both.
            if (a.Confidence == "low")
                m.ConfidenceBand = "추정 진단입니다 — 확인한 뒤 고치세요";   // panel whisper
            else
                m.ConfidenceText = AiTexts.Confidence(a.Confidence);
            m.ReviewText = AiTexts.ReviewLine(v.State, v.ReviewSameAi, v.ReviewReason);

            var rows = current ?? new List<Finding>();
            var done = handled ?? new HashSet<string>();
            int k = 0;
            foreach (var c in a.Candidates ?? new List<AiCandidate?>())
            {
                // Candidates with no cause are skipped before k is bumped, so they take no rank
                // number and do not count toward the 1/2/3 feedback choices.
                if (c == null || string.IsNullOrWhiteSpace(c.Cause)) continue;
                k++;
                var steps = (c.Steps ?? new List<string?>())
                    .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()).ToList();
                var x = AiTexts.SplitCause(c.Cause, c.Why);
                var h = string.IsNullOrWhiteSpace(c.HowToCheck) ? null : c.HowToCheck!.Trim();
                m.Candidates.Add(new AiCandidateView
                {
                    RankText = AiTexts.Rank(c.Rank > 0 ? c.Rank : k),
                    Title = x.Item1,
                    // No reason worth drawing → no line — never a sentence of its own.
                    Why = x.Item2.Length == 0 ? null : x.Item2,
                    Facts = Lines(c.Facts),
                    Guesses = Lines(c.Guesses),
                    Likelihood = AiTexts.Likelihood(c.Likelihood),
                    HowToCheck = h,
                    Steps = steps,
                    // Screens by how the result screen does it — the how-to line and the
                    // step names are checked together, so a middle step names its screen too.
                    Screens = WinScreens.Find(h + "\n" + string.Join("\n", steps), null),
                    StepsText = string.Join("\n",
                        steps.Select((s, n) => (n + 1).ToString() + ". " + s)),
                    Parts = string.IsNullOrWhiteSpace(c.Parts) ? null : c.Parts!.Trim(),
                    Evidence = (c.Evidence ?? new List<string?>())
                        .Where(e => !string.IsNullOrWhiteSpace(e)).Select(e => e!.Trim()).ToList(),
                    FixFinding = MapFix(c.Fix, rows, done),
                });
            }
            // Feedback is offered whenever an answer is shown, even when no candidate survived.
            m.ShowFeedback = true;   // the line draws on a diagnosis that is shown
            m.FeedbackQuestion = "AI 가 말한 원인이 맞았나요? (안 눌러도 됩니다)";
            var fb = v.Feedback;
            m.FeedbackChoice = fb == null ? null : fb.Choice;
            int candidateCount = m.Candidates.Count;
            // 1/2/3 only up to the causes this diagnosis gave — never a choice with
            // nothing behind it. A choice already on record always stays.
            for (int i = 1; i <= 3; i++)
            {
                var ch = i.ToString(CultureInfo.InvariantCulture);
                if (i <= candidateCount || m.FeedbackChoice == ch)
                    m.FeedbackOptions.Add(new AiFeedbackOption
                        { Text = AiTexts.ChoiceNumber(i), Choice = ch, Selected = m.FeedbackChoice == ch });
            }
            m.FeedbackOptions.Add(new AiFeedbackOption
                { Text = "다른 원인", Choice = "other", Selected = m.FeedbackChoice == "other" });
            m.FeedbackOptions.Add(new AiFeedbackOption
                { Text = "못 고침", Choice = "not_fixed", Selected = m.FeedbackChoice == "not_fixed" });
            // Where and when are shown only once feedback is on record; When returns null for a
            // timestamp it cannot read.
            if (fb != null)
            {
                m.FeedbackOtherText = fb.OtherText;
                m.FeedbackWhere = AiTexts.FeedbackWhere(fb.Where, When(fb.At));
            }
            return m;
        }

        /// <summary>Blank lines are not lines; the rest are trimmed.</summary>
        private static List<string> Lines(List<string?>? v) =>
            (v ?? new List<string?>())
            .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()).ToList();

        /// <summary>
        /// The user-facing sentence for a phone-view state.
        /// </summary>
        public static string StateText(DiagnosisView v)
        {
            switch (v.State)
            {
                case "waiting":
                    return "차례를 기다리는 중 — 사무실 PC 가 곧 가져갑니다";        // panel whisper
                case "running":
                    return "AI 가 살펴보는 중… (보통 1~2분)";                     // panel whisper
                case "office_off":
                    return "사무실 PC 가 꺼져 있어 기다리는 중입니다 — 켜지면 진단합니다. 점검 · 고치기는 그대로 쓰실 수 있습니다"; // panel whisper
                case "login_wait":
                    return "사무실 PC 에서 AI 에 로그인하면 이어서 진단합니다 — 점검 · 고치기는 그대로 쓰실 수 있습니다"; // panel whisper
                case "no_connector":
                    return "사무실 PC 연결 프로그램이 아직 없습니다 — 연결되면 이어서 진단합니다. 점검 · 고치기는 그대로 쓰실 수 있습니다"; // panel whisper
                case "first":
                    return "첫 답입니다 — 곧 한 번 더 살펴봅니다";                // panel whisper
                case "reviewing":
                    return v.ReviewSameAi ? "한 번 더 살펴보는 중…" : "다른 AI 가 한 번 더 살펴보는 중…"; // panel whispers
                case "reviewed_same":
                    return "검토 완료 — 같은 결론";                               // panel whisper
                case "reviewed_changed":
                    return AiTexts.ReviewedChanged(v.ReviewReason);
                case "review_failed":
                    return "한 번 더 살펴보지 못해 첫 답을 그대로 보여 드립니다"; // panel whisper
                case "failed":
                    return AiTexts.Failed(v.FailKind);
                case "none":
                    return "이 점검은 AI 진단을 하지 않았습니다 — 필요하면 휴대폰에서 [AI 진단 받기] 를 누르면 결과가 이 화면에도 나옵니다(15분 안)"; // panel whisper
                default:
                    return "AI 진단 상태를 알아보지 못했습니다 — 휴대폰에서 확인하세요"; // panel whisper
            }
        }

        /// <summary>An in-progress diagnosis — the only states that take a clock.</summary>
        public static bool IsInProgress(string? state)
        {
            switch (state)
            {
                case "waiting": case "running": case "office_off": case "login_wait":
                case "no_connector": case "first": case "reviewing":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The elapsed clock for the panel — since (phone view) is kept as an instant
        /// with its zone offset, so it is measured against a true instant. An instant
        /// slightly in the future is still shown; far beyond that, or older than a day,
        /// it is no clock at all, never a wrong number.
        /// </summary>
        public static string ElapsedText(AiPanelModel? m, DateTimeOffset now)
        {
            // The clock only runs when Build set TickElapsed, which needs an in-progress state and
            // a parsed Since; any other model gives an empty string.
            if (m == null || !m.TickElapsed || m.Since == null) return "";
            var d = now - m.Since.Value;
            // ClockSlackBefore is negative, so d below it means Since is more than five seconds in
            // the future; d above a day is treated as stale. Both give an empty string, never a
            // number.
            if (d < ClockSlackBefore || d > MaxPlausibleElapsed) return "";
            return AiTexts.Elapsed(d);
        }

        // Still shown up to five seconds ahead; a later instant — or one more
        // than a day old — shows no clock at all.
        private static readonly TimeSpan ClockSlackBefore = TimeSpan.FromSeconds(-5);
        private static readonly TimeSpan MaxPlausibleElapsed = TimeSpan.FromHours(24);

        /// <summary>
        /// Reads since (phone view) as an instant. Text without a zone is taken as KST
        /// (+09:00), Z as UTC, otherwise the value's own offset; null when the value is
        /// not like one (the clock is simply not shown).
        /// </summary>
        public static DateTimeOffset? ParseSince(string? since)
        {
            if (string.IsNullOrWhiteSpace(since)) return null;
            var m = Regex.Match(since!.Trim(),
                @"^([0-9]{4})-([0-9]{2})-([0-9]{2})[T ]([0-9]{2}):([0-9]{2})(?::([0-9]{2})(?:\.([0-9]+))?)?\s*(Z|[+-][0-9]{2}:?[0-9]{2})?$",
                RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            try
            {
                var c = CultureInfo.InvariantCulture;
                // Fraction digits are padded with two zeros and cut to three, so ".5" reads as 500
                // ms, ".05" as 50 ms, and ".1234567" as 123 ms; anything past milliseconds is
                // dropped.
                int ms = m.Groups[7].Success ? int.Parse((m.Groups[7].Value + "00").Substring(0, 3), c) : 0;
                // No zone — KST; Z — UTC; otherwise — the value's own.
                TimeSpan off = TimeSpan.FromHours(9);
                if (m.Groups[8].Success)
                {
                    string z = m.Groups[8].Value;
                    if (z == "Z" || z == "z") off = TimeSpan.Zero;
                    else
                    {
                        // The offset may be written "+0930" or "+09:30"; with the colon removed,
                        // the first two digits are hours and the next two are minutes, so "-05:30"
                        // becomes minus five and a half hours.
                        string t = z.Substring(1).Replace(":", "");
                        var o = new TimeSpan(int.Parse(t.Substring(0, 2), c), int.Parse(t.Substring(2, 2), c), 0);
                        off = z[0] == '-' ? -o : o;
                    }
                }
                // A date or time out of range (month 13, hour 25, an offset of 15 hours or more)
                // makes the constructor throw ArgumentException, which the catch turns into null,
                // so the clock is hidden rather than wrong.
                return new DateTimeOffset(int.Parse(m.Groups[1].Value, c), int.Parse(m.Groups[2].Value, c),
                    int.Parse(m.Groups[3].Value, c), int.Parse(m.Groups[4].Value, c), int.Parse(m.Groups[5].Value, c),
                    m.Groups[6].Success ? int.Parse(m.Groups[6].Value, c) : 0, ms, off);
            }
            catch (ArgumentException) { return null; }
        }

        /// <summary>
        /// The status a diagnosis request ended on, as the window says it — null when an
        /// answer came. Only what the server did reads as the server's fault; every
        /// other unknown outcome gets the same sentence.
        /// </summary>
        public static string? NoteFor(DiagnosisAnswer? a)
        {
            // A response that is ok but has no view still gets a note rather than null.
            if (a == null || (a.Ok && a.View != null)) return null;
            if (a.Status == 401) return "연결이 끝났습니다 — 이 진단은 휴대폰에서 보세요";
            if (a.Status == 404)
                return "이 점검의 AI 진단을 찾지 못했습니다 — 휴대폰에서 확인하세요";  // panel whisper
            // Status 0 is treated like an unreachable server, and the panel keeps asking.
            if (a.Unreachable || a.Status == 0)
                return "서버에 연결하지 못해 다시 묻는 중…";                          // panel whisper
            // Only a stop that AiWatch classes as Refused is blamed on the server; every other
            // status falls through to the retry sentence.
            if (AiWatch.StopFor(a) == AiStop.Refused)
                return "서버가 AI 진단 묻기를 받지 않았습니다 — 이 진단은 휴대폰에서 보세요"; // panel whisper
            // The server never said which answer it could not give.
            return "서버가 지금 답하지 못해 다시 묻는 중…"; // panel whisper
        }

        /// <summary>
        /// The text under 「다른 원인」 after an answer — what the user has typed stays;
        /// otherwise the 'other' note on record from the server, or nothing.
        /// </summary>
        public static string OtherTextAfterAnswer(string? current, bool touched, DiagnosisView? v)
        {
            // Once the user has touched the box, their text wins, even if it is empty, over what
            // the server has on record.
            if (touched) return current ?? "";
            var f = v?.Feedback;
            // The server's note is used only when the choice on record is "other"; a note kept
            // under another choice is not shown.
            return f != null && f.Choice == "other" ? (f.OtherText ?? "") : "";
        }

        /// <summary>
        /// The feedback line's check before the request, and the wire form of each
        /// choice — 1/2/3 as numbers, the rest as text. 다른 원인 needs a short note of
        /// at most 300 characters; an unknown choice is refused.
        /// </summary>
        public static bool CheckFeedback(string? choice, string? otherText,
            out object? wire, out string? error)
        {
            wire = null;
            error = null;
            switch (choice)
            {
                // No choice at all is valid and sends nothing; feedback is never forced.
                case null:
                    return true;
                // 1 to 3 go on the wire as integers, the other choices as strings, so the same
                // field carries two JSON types.
                case "1": wire = 1; return true;
                case "2": wire = 2; return true;
                case "3": wire = 3; return true;
                case "not_fixed": wire = "not_fixed"; return true;
                case "other":
                {
                    // The length check is on trimmed text, so a note of spaces counts as empty,
                    // and surrounding spaces do not count toward the 300.
                    string o = (otherText ?? "").Trim();
                    if (o.Length == 0) { error = "다른 원인을 짧게 적어 주세요"; return false; }
                    if (o.Length > 300) { error = "다른 원인은 300자까지 적을 수 있습니다"; return false; }
                    wire = "other";
                    return true;
                }
                default:
                    error = AiTexts.FeedbackFailed(null);
                    return false;
            }
        }

        /// <summary>
        /// The finding a candidate's fix points at — fix.findingId may be the finding's
        /// own id or the upload id the phone sent, the fix kind must match the finding's
        /// own, and a finding already handled on this PC gets no fix.
        /// </summary>
        private static Finding? MapFix(AiFix? fix, IReadOnlyList<Finding> rows, ISet<string> handled)
        {
            // A fix missing its finding id or its kind gives no button, never a guess.
            if (fix == null || string.IsNullOrEmpty(fix.FindingId) || string.IsNullOrEmpty(fix.FixKind))
                return null;
            // A row is usable only if its fix kind equals the AI's fix kind exactly (ordinal
            // comparison) and it has not been handled here; a blank kind on either side never
            // matches.
            Func<Finding, bool> usable = f => f != null && f.Id != null
                && !string.IsNullOrWhiteSpace(f.FixKind)
                && string.Equals(f.FixKind, fix.FixKind, StringComparison.Ordinal)
                && !handled.Contains(f.Id);     // 2nd look — no button to repeat the fix just done
            // The finding's own id is tried first across all rows, and the upload id only after
            // that, so an exact id match always wins over an upload-id match on another row.
            var hit = rows.FirstOrDefault(f => usable(f) && string.Equals(f.Id, fix.FindingId, StringComparison.Ordinal));
            if (hit != null) return hit;
            return rows.FirstOrDefault(f => usable(f)
                && string.Equals(UploadBuilder.UploadId(f.Id), fix.FindingId, StringComparison.Ordinal));
        }

        /// <summary>"2026-09-30T11:45" → "9월 30일 11:45" — when the answer came.</summary>
        private static string? When(string? at)
        {
            // Only the leading date and the hours:minutes are read; seconds and zone are ignored,
            // and no offset is applied, so the time shows as written.
            var m = Regex.Match(at ?? "", @"^([0-9]{4})-([0-9]{2})-([0-9]{2})[T ]([0-9]{2}:[0-9]{2})");
            if (!m.Success) return null;
            // int.Parse drops leading zeros, so "09" and "05" show as 9월 5일.
            return int.Parse(m.Groups[2].Value) + "월 " + int.Parse(m.Groups[3].Value) + "일 " + m.Groups[4].Value;
        }

    }
}
