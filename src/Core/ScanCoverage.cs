using System;
using System.Collections.Generic;

namespace PCSolver.Core
{
    /// <summary>
    /// 단계(수집·판정) 이름이 어떤 카테고리의 증거를 대는지 알려 주는 표. 살피지 못한 단계가 닿은
    /// 카테고리는 결과에 "읽지 못함" 으로 표시되어, 읽지 못한 것에 "이상 없음" 을 붙이지 않게 한다.
    /// </summary>
    public static class ScanCoverage
    {
        public static bool IsKnown(string stepName)
        {
            // Comparison is ordinal, so a name must match a key exactly, spaces and middle dots
            // included.
            return stepName != null && Table.ContainsKey(stepName);
        }

        public static IReadOnlyList<Category> CategoriesOf(string stepName)
        {
            // Unknown or null names fall back to every category, so failing to map a step leaves
            // things marked unread instead of falsely clean.
            return stepName != null && Table.TryGetValue(stepName, out var cats) ? cats : All;
        }

        /// <summary>
        /// 살피지 못했음을 결과에 싣는다 — 문장을 오류 목록에 더하고 그 단계의 카테고리를 읽지 못함으로 표시한다.
        /// </summary>
        public static void RecordNotLooked(ScanResult result, string sentence, string stepName)
        {
            // The sentence is added as given, with no check for duplicates; each category is added
            // only once.
            result.CollectorErrors.Add(sentence);
            MarkUnread(result, stepName);
        }

        internal static void MarkUnread(ScanResult result, string? stepName)
        {
            // The null-forgiving operator only quiets the compiler; CategoriesOf handles null by
            // returning All.
            foreach (var c in CategoriesOf(stepName!))
                if (!result.UnreadCategories.Contains(c)) result.UnreadCategories.Add(c);
        }

        /// <summary>단계 이름 → 그 단계가 증거를 대는 카테고리들.</summary>
        private static readonly Dictionary<string, Category[]> Table = new(StringComparer.Ordinal)
        {
            // 광고·악성코드 판정의 증거
            ["시작 프로그램"] = new[] { Category.Adware },
            ["예약 작업"] = new[] { Category.Adware },
            ["설치된 프로그램"] = new[] { Category.Adware },
            ["브라우저 설정"] = new[] { Category.Adware },
            ["광고·악성코드 판정"] = new[] { Category.Adware },
            ["광고 목록 받기"] = new Category[] { },
            ["윈도우 백신 기록"] = new Category[] { },
            // 인터넷 설정 변조 판정의 증거
            ["인터넷 주소 설정"] = new[] { Category.Adware },
            ["hosts 파일"] = new[] { Category.Adware },
            ["프록시 설정"] = new[] { Category.Adware },
            ["브라우저 정책"] = new[] { Category.Adware },
            ["인터넷 설정 변조 판정"] = new[] { Category.Adware },
            // 프린터 판정의 증거
            ["프린터 목록"] = new[] { Category.Printer },
            ["USB 프린터 연결"] = new[] { Category.Printer },
            ["인쇄 서비스"] = new[] { Category.Printer },
            ["장치 관리자 오류"] = new[] { Category.Printer },
            ["USB 연결 기록"] = new[] { Category.Printer },
            ["프린터 판정"] = new[] { Category.Printer },
            // PC 상태 판정의 증거
            ["PC 기본 정보"] = new[] { Category.PcHealth },
            ["드라이브 여유 공간"] = new[] { Category.PcHealth },
            ["최근 윈도우 업데이트"] = new[] { Category.PcHealth },
            ["디스크 건강"] = new[] { Category.PcHealth },
            ["오류 기록"] = new[] { Category.PcHealth },
            ["프로그램 오류 기록"] = new[] { Category.PcHealth },
            ["하드웨어 오류 기록"] = new[] { Category.PcHealth },
            ["PC 상태 판정"] = new[] { Category.PcHealth },
            // 카테고리에 닿지 않는 단계 — 증거가 어디에도 닿지 않는다
            ["PC 고유 번호"] = new Category[] { },
            ["최근 설치 · 업데이트 기록"] = new Category[] { },
            ["블루스크린 덤프 파일"] = new Category[] { },
            ["백업 상태"] = new Category[] { },
            ["백업 판정"] = new Category[] { },
            ["저장공간 사용처"] = new Category[] { },
            ["저장공간 판정"] = new Category[] { },
            ["외부 연결"] = new Category[] { },
            ["외부 연결 판정"] = new Category[] { },
        };

        /// <summary>표에 없는 이름(또는 null)은 모든 카테고리에 닿는 것으로 본다.</summary>
        private static readonly Category[] All =
        {
            Category.Adware, Category.Printer, Category.PcHealth,
        };
    }
}
