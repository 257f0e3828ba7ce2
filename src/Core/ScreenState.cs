using System;
using System.Collections.Generic;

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
            if (a.Match == "same")
                line = "같은 PC 확인됨" + (string.IsNullOrEmpty(a.LastVisitText) ? "" : " — " + a.LastVisitText);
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
            if (pair == null || !pair.Ok) return "연결됐습니다";
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(pair.ShopName)) parts.Add(pair.ShopName.Trim());
            if (!string.IsNullOrWhiteSpace(pair.CustomerName)) parts.Add("고객 " + pair.CustomerName.Trim());
            if (!string.IsNullOrWhiteSpace(pair.TechName)) parts.Add("기사 " + pair.TechName.Trim());
            return parts.Count == 0 ? "연결됐습니다" : "연결됐습니다 — " + string.Join(" · ", parts);
        }

        public static string SeverityText(Severity s)
        {
            return s == Severity.Danger ? "위험" : (s == Severity.Caution ? "주의" : "정상");
        }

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
            return fixKind != null && KindTexts.TryGetValue(fixKind, out text) ? text : (fixKind ?? "");
        }
    }
}
