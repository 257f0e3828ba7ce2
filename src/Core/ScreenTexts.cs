/*
 * Builds the Korean screen texts: the four summary-card strings, the slowness-measuring band
 * messages, and the card tooltips and filter band. Each method turns a count or a card value into
 * one finished sentence. No state is kept between calls.
 */
namespace PCSolver.Core
{
    /// <summary>요약 카드 넷의 큰 글(수)과 그 밑의 작은 글.</summary>
    public class SummaryCounts
    {
        /// <summary>
        /// Each card has a big text and a small note under it, and all of them are
        /// already-formatted strings, so whoever fills this decides how a count is shown.
        /// </summary>
        public string DangerText { get; set; }
        public string CautionText { get; set; }
        public string AdwareText { get; set; }
        public string PrinterText { get; set; }
        public string DangerNote { get; set; }
        public string CautionNote { get; set; }
        public string AdwareNote { get; set; }
        public string PrinterNote { get; set; }
    }

    /// <summary>느림 재기 띠의 글.</summary>
    public static class PerfTexts
    {
        private static string Left(int secondsLeft)
        {
            // Zero or a negative count drops the countdown, so 3 gives "3초 남음" while 0 or -2 gives
            // "곧 끝남".
            return secondsLeft > 0 ? secondsLeft + "초 남음" : "곧 끝남";
        }

        public static string Measuring(int secondsLeft)
        {
            return "느림을 재는 중 — " + Left(secondsLeft) + " (점검 결과는 그대로 보셔도 됩니다)";
        }

        /// <summary>올리기가 재기를 기다리는 동안 느림 띠에 보이는 글.</summary>
        public static string UploadWaits(int secondsLeft)
        {
            return "느림 재기가 끝나면 함께 올립니다 — " + Left(secondsLeft);
        }

        /// <summary>같은 때 진행 글 자리에 먼저 보이는 글.</summary>
        public static string UploadWaitsLead(int secondsLeft)
        {
            return "올리기 전에 느림 재기를 마치는 중 — " + Left(secondsLeft);
        }

        public static string Done(int perfRows)
        {
            // Zero or fewer rows picks the nothing-found sentence; otherwise the count is shown,
            // for example 4 gives "느림 줄 4개".
            return perfRows > 0
                ? "느림 재기를 마쳤습니다 — 느림 줄 " + perfRows + "개를 목록에 더했습니다"
                : "느림 재기를 마쳤습니다 — 느리게 할 만한 것은 보이지 않았습니다";
        }
    }

    /// <summary>요약 카드의 풍선 도움말과 거르기 띠의 글.</summary>
    public static class DetailTexts
    {
        private static string Name(SummaryCard card)
        {
            switch (card)
            {
                case SummaryCard.Danger: return "위험";
                case SummaryCard.Caution: return "주의";
                case SummaryCard.Adware: return "광고 프로그램";
                case SummaryCard.Printer: return "프린터";
                default: return "";
            }
        }

        public static string CardTip(SummaryCard card, bool selected)
        {
            return selected ? "한 번 더 누르면 모두 봅니다" : "누르면 「" + Name(card) + "」 항목만 봅니다";
        }

        /// <summary>거르지 않으면 null.</summary>
        public static string FilterBand(SummaryCard filter, int visibleCount)
        {
            // None returns before Name is called, so the band is never built for an unfiltered
            // list and the caller gets null to hide it.
            if (filter == SummaryCard.None) return null;
            return "「" + Name(filter) + "」 항목만 보는 중 — " + visibleCount + "줄";
        }
    }
}
