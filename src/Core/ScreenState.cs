using System;
using System.Collections.Generic;

namespace PCSolver.Core
{
    /// <summary>
    /// 화면에 보이는 글과 상태를 지금 상태에서 끌어낸다 — 창 없이 시험할 수 있도록 모두 순수 함수다.
    /// </summary>
    public static class ScreenState
    {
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
