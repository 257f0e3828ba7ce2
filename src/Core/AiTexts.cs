/*
 * Holds the Korean text shown in the AI diagnosis view, along with small functions that turn
 * server values into display text. Those values are diagnosis states such as "waiting", "first" or
 * "reviewed_same", failure kinds, "high"/"medium"/"low" levels and rank numbers. Steps and
 * StepsAutomationName share the private StepNameList, so a state's step number also indexes the
 * step name read aloud. The private fragments StillWorks and RetryOnPhone are joined into several
 * constants and messages. This lets the "checks and fixes still work" and "retry on the phone"
 * wording stay the same everywhere it appears.
 */
using System;
using System.Text.RegularExpressions;

namespace PCSolver.Core {
    /// <summary>
    /// AI 진단 보기에 글로 보이는 말.
    /// </summary>
    public static class AiTexts {
        public const string Title = "AI 진단";

        // ── 자리 빈 안내(작게 한 줄) ──
        public const string ConnectHint = "휴대폰과 연결해 올리면 AI 가 살펴봅니다";
        public const string UploadHint = "[서버에 올리기] 로 이 점검을 올리면 AI 가 살펴봅니다";

        // ── 자리 채움 한 줄 ──
        public const string Asking = "AI 진단 상태를 묻는 중…";
        public const string Waiting = "차례를 기다리는 중 — 사무실 PC 가 곧 가져갑니다";
        public const string Working = "AI 가 살펴보는 중… (보통 1~2분)";

        // ── 사무실 PC 에서 생긴 일 ──
        public const string OfficeOff = "사무실 PC 가 꺼져 있어 기다리는 중입니다 — 켜지면 진단합니다."
                                     + StillWorks;
        /// <summary>
        /// StillWorks begins with a space, so appending it straight after the dash still leaves a
        /// gap between the two parts.
        /// </summary>
        public const string LoginWait = "사무실 PC 에서 AI 에 로그인하면 이어서 진단합니다 —" + StillWorks;
        public const string NoConnector = "사무실 PC 연결 프로그램이 아직 없습니다 — 연결되면 이어서 진단합니다."
                                       + StillWorks;

        // ── 진단 상태 ──
        public const string SentByEarlierPair = "앞 연결로 올라간 점검입니다 — 진단은 휴대폰에서 보세요";
        public const string First = "첫 답입니다 — 곧 한 번 더 살펴봅니다";
        public const string ReviewingSame = "한 번 더 살펴보는 중…";
        public const string ReviewingOther = "다른 AI 가 한 번 더 살펴보는 중…";
        public const string ReviewedSame = "검토 완료 — 같은 결론";
        public const string ReviewFailed = "한 번 더 살펴보지 못해 첫 답을 그대로 보여 드립니다";
        public const string None = "이 점검은 AI 진단을 하지 않았습니다 — 필요하면 휴대폰에서 [AI 진단 받기] 를 누르면 결과가 이 화면에도 나옵니다(15분 안)";
        public const string UnknownState = "AI 진단 상태를 알아보지 못했습니다 — 휴대폰에서 확인하세요";

        /// <summary>
        /// Constant expressions may use this even though it is declared below them, because C#
        /// resolves const dependencies regardless of textual order. Its leading space lets it
        /// follow a sentence directly.
        /// </summary>
        private const string StillWorks = " 점검 · 고치기는 그대로 쓰실 수 있습니다";

        /// <summary>
        /// It ends with a full stop, so anything appended after it starts a new sentence; only
        /// Failed uses it.
        /// </summary>
        private const string RetryOnPhone = "휴대폰에서 [다시 진단] 을 누르면 결과가 이 화면에도 나옵니다(15분 안).";

        // ── 결과를 받지 못할 때 ──
        public const string PairExpired = "연결이 끝났습니다 — 이 진단은 휴대폰에서 보세요";
        public const string NotFound    = "이 점검의 AI 진단을 찾지 못했습니다 — 휴대폰에서 확인하세요";
        public const string AskRefused  = "서버가 AI 진단 묻기를 받지 않았습니다 — 이 진단은 휴대폰에서 보세요";

        // ── 다시 묻는 동안 ──
        public const string Retrying    = "서버에 연결하지 못해 다시 묻는 중…";
        public const string ServerBusy  = "서버가 지금 답하지 못해 다시 묻는 중…";
        public const string GaveUp      = "15분 동안 답이 끝나지 않아 묻기를 멈췄습니다 — 결과는 휴대폰에서 보세요";

        // ── 이전 진단 ──
        public const string PreviousAnswer  = "아래는 이전 진단입니다. 새 진단이 끝나면 바뀝니다.";
        public const string NewFailedPrevious = "새 진단을 받지 못해 이전 진단을 보여 드립니다";

        // 가능성이 낮은 진단의 작은 안내.
        public const string LowConfidence = "추정 진단입니다 — 확인한 뒤 고치세요";

        // ── 표시 줄 겉머리 ──
        public const string SummaryLabel = "요약";
        public const string PointSeen    = "확인됨";
        public const string PointGuess   = "추정";

        // ── 펼침 안의 모둠 겉머리 ──
        public const string FactsLabel    = "자료로 확인된 것";
        public const string GuessesLabel  = "짐작 · 자료로는 모르는 것";
        public const string HowToCheckLabel = "확인하는 법";
        public const string StepsLabel    = "할 일";

        public const string FixButtonTip = "목록의 그 줄 [고치기] 와 같습니다 — 누르면 무엇을 하는지 먼저 보여 드립니다";

        // ── 펼치기 · 접기 ──
        public const string Expand = "자세히 보기";
        public const string Collapse = "접기";

        // ── 회신 ──
        public const string FeedbackQuestion = "AI 가 말한 원인이 맞았나요? (안 눌러도 됩니다)";
        public const string ChoiceOther   = "다른 원인";
        public const string ChoiceNotFixed = "못 고침";
        public const string OtherLabel        = "다른 원인";
        public const string OtherPlaceholder  = "실제 원인을 짧게 적어 주세요";
        // 적는 칸 아래 안내 — 고객 이름 · 상호를 적지 말라는 한 마디.
        public const string OtherNote  = "이 글은 다음 AI 진단의 근거로 쓰입니다 — 고객 이름 · 상호는 적지 마세요";
        public const string OtherSend    = "보내기";
        public const string OtherClose   = "닫기";
        public const string ClearFeedback = "회신 지우기";
        public const string OtherEmpty    = "다른 원인을 짧게 적어 주세요";
        public const string OtherTooLong  = "다른 원인은 300자까지 적을 수 있습니다";
        public const string Sending       = "회신을 보내는 중…";
        public const string FeedbackSaved = "회신을 저장했습니다";
        public const string FeedbackCleared = "회신을 지웠습니다";

        // ── 진행 단계 ──
        public static (int, string[]) Steps(string state) {
            // The caller gets a copy, so changing the returned array cannot alter the shared step
            // names.
            var s = (string[])StepNameList.Clone();
            switch (state) {
                // The four states that mean the job has not started all map to step 1, "기다림".
                case "waiting": case "office_off": case "login_wait": case "no_connector": return (1, s);
                case "running":  return (2, s);
                case "first":    return (3, s);
                case "reviewing": return (4, s);
                // The three review outcomes all count as the fifth and last step.
                case "reviewed_same": case "review_failed": case "reviewed_changed": return (5, s);
                // Any other state, including "failed", "none" and null, gives step 0 with an empty
                // name list, so the caller has no band to draw.
                default:          return (0, new string[0]);
            }
        }

        // 단계 띠가 받는 보조공학 이름.
        public static string StepsAutomationName(int step) {
            // Steps outside 1 to 5 give an empty string. For example, step 3 yields "진행 단계: 첫 답
            // (5단계 중 3단계)".
            if (step < 1 || step > StepNameList.Length) return "";
            return "진행 단계: " + StepNameList[step - 1] + " (" + StepNameList.Length + "단계 중 " + step + "단계)";
        }

        public static string Elapsed(TimeSpan t) {
            // Negative spans are clamped to zero and fractions are dropped. For example, 125.7
            // seconds becomes 125, which reads "2분 5초째", while 59.9 seconds reads "59초째".
            var s = (long)Math.Floor(Math.Max(0, t.TotalSeconds));
            return s >= 60 ? (s / 60) + "분 " + (s % 60) + "초째" : s + "초째";
        }

        public static string ReviewedChanged(string reason) {
            // A blank or null reason uses the stock phrase; any other reason is trimmed before it
            // is shown.
            return "검토에서 바뀜: " + (string.IsNullOrWhiteSpace(reason) ? "답이 바뀌었습니다" : reason.Trim());
        }

        // ── 진단을 받지 못한 사연별 글 ──
        public static string Failed(string failKind) {
            // A null or unknown kind falls through to the default "could not read the AI's answer"
            // message.
            switch (failKind) {
                case "login":   return "AI 진단을 받지 못했습니다 — AI 로그인이 풀렸습니다. "
                                     + "사무실 PC 에서 AI 에 다시 로그인한 뒤 " + RetryOnPhone
                                     + StillWorks;
                case "limit":   return "AI 진단을 받지 못했습니다 — AI 사용 한도에 걸렸습니다. "
                                     + "잠시 뒤 " + RetryOnPhone
                                     + StillWorks;
                case "timeout": return "AI 진단을 받지 못했습니다 — AI 가 시간 안에 답하지 못했습니다. "
                                     + RetryOnPhone + StillWorks;
                // This returns the shared constant, which already ends with StillWorks, so nothing
                // more is appended.
                case "no_connector": return NoConnector;
                default:        return "AI 진단을 받지 못했습니다 — AI 의 답을 알아보지 못했습니다. "
                                     + RetryOnPhone + StillWorks;
            }
        }

        /// <summary>원인 글을 한 줄과 나머지로 — 첫 문장에서 가릅니다.</summary>
        public static Tuple<string, string> SplitCause(string cause, string why) {
            var c = (cause ?? "").Trim();
            var w = (why ?? "").Trim();
            // Splitting only happens when there is no separate reason and the cause is longer than
            // 45 characters. Otherwise both parts come back trimmed and unchanged.
            if (w.Length > 0 || c.Length <= 45) return Tuple.Create(c, w);
            // The lazy group ends at the earliest '.' or '。' that comes after at least 6
            // characters and is followed by whitespace and more text. So "드라이버가 꼬였습니다. 다시 설치하세요"
            // splits after "꼬였습니다.". If the first sentence runs past 91 characters, the whole
            // cause is kept as one line with an empty remainder.
            var m = Regex.Match(c, @"^([\s\S]{6,90}?[.。])\s+(\S[\s\S]*)$");
            return m.Success ? Tuple.Create(m.Groups[1].Value, m.Groups[2].Value) : Tuple.Create(c, "");
        }

        /// <summary>확신도 글. 알 수 없는 단계면 null.</summary>
        public static string Confidence(string level) {
            // Confidence and Likelihood share Level, so both return null for anything other than
            // the three exact lowercase words.
            var l = Level(level);
            return l == null ? null : "확신도 " + l;
        }

        /// <summary>가능성 글. 알 수 없는 단계면 null.</summary>
        public static string Likelihood(string level) {
            var l = Level(level);
            return l == null ? null : "가능성 " + l;
        }

        private static string Level(string level) {
            switch (level) {
                case "high":   return "높음";
                case "medium": return "보통";
                case "low":    return "낮음";
                default:       return null;
            }
        }

        /// <summary>
        /// The array order is the step order: index 0 is step 1 and index 4 is step 5.
        /// </summary>
        private static readonly string[] StepNameList = { "기다림", "살펴보는 중", "첫 답", "검토 중", "완료" };

        /// <summary>순위 번호 글머리(① ② ③).</summary>
        public static string Rank(int rank) {
            switch (rank) {
                case 1:  return "①";
                case 2:  return "②";
                case 3:  return "③";
                // Zero or negative ranks get a bullet, and ranks of 4 or more get plain digits,
                // e.g. 4 becomes "4.".
                default: return rank <= 0 ? "·" : rank + ".";
            }
        }

        /// <summary>부품 권유 글머리.</summary>
        public static string Parts(string parts) {
            return "부품 권유: " + parts;
        }

        /// <summary>고치기 단추 글 — 비었으면 [고치기].</summary>
        public static string FixButton(string rowFixLabel) {
            return string.IsNullOrWhiteSpace(rowFixLabel) ? "고치기" : rowFixLabel;
        }

        /// <summary>검토 결과 한 줄 — 바뀜이면 까닭을 붙입니다.</summary>
        public static string ReviewLine(string state, bool sameAi, string reason) {
            switch (state) {
                // Only the two "reviewed" states say which AI did the second look. Any state not
                // listed returns null, so the caller shows no review line.
                case "reviewed_same":     return (sameAi ? "같은 AI 가" : "다른 AI 가")
                                               + " 한 번 더 살펴보고 같은 결론을 냈습니다";
                case "reviewed_changed":  return (sameAi ? "같은 AI 가" : "다른 AI 가")
                                               + " 한 번 더 살펴보고 답을 바꿨습니다"
                                               + (string.IsNullOrWhiteSpace(reason) ? " — 까닭은 휴대폰에서 보세요" : " — " + reason.Trim());
                case "review_failed":     return ReviewFailed;
                default:                  return null;
            }
        }

        /// <summary>고르기 단추의 글 — 순위 번호 다음에 붙입니다.</summary>
        public static string ChoiceNumber(int n) { return Rank(n) + "번이 맞음"; }

        /// <summary>회신을 보내지 못했을 때.</summary>
        public static string FeedbackFailed(string why) {
            return "회신을 보내지 못했습니다 — " + (string.IsNullOrWhiteSpace(why) ? "잠시 뒤 다시 눌러 주세요" : why.Trim());
        }

        /// <summary>회신 출처 — where: "phone" 이면 휴대폰, 그 밖은 이 PC · when: 끝에 붙는 글.</summary>
        public static string FeedbackWhere(string where, string when) {
            // Only the exact value "phone" counts as the phone; null or any other value is
            // reported as this PC.
            string who = where == "phone" ? "(휴대폰에서)" : "(이 PC 에서)";
            return "회신 " + who + (string.IsNullOrEmpty(when) ? "" : " " + when);
        }
    }
}
