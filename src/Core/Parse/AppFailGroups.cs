using System;
using System.Collections.Generic;
using System.Linq;

namespace PCSolver.Core.Parse
{
    /// <summary>앱 실패기록에서 같은 프로그램이 되풀이해 실패한 묶음 추출(순수 로직).
    /// 실패가 2건 이상인 프로그램만, 횟수·최근 실패 순으로 최대 MaxPrograms개.</summary>
    public static class AppFailGroups
    {
        public const int MaxPrograms = 5;

        /// <summary>우리 프로그램(pcsolver로 시작하는 실행파일)의 기록은 앱 장애가 아님 — 묶음 목록 구성 전에 제외.</summary>
        public static bool IsOurs(string exe)
            => exe != null && exe.Trim().StartsWith("pcsolver", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Names are grouped after trimming and lowercasing, so "App.exe " and "app.exe" count
        /// together. Each group is newest first, and ties are broken by name so the order stays
        /// stable.
        /// </summary>
        public static List<List<AppFailRecord>> Pick(IEnumerable<AppFailRecord> records)
            => (records ?? new List<AppFailRecord>()).Where(r => r != null && !string.IsNullOrWhiteSpace(r.Exe) && !IsOurs(r.Exe))
                 .GroupBy(r => r.Exe.Trim().ToLowerInvariant())
                 .Select(g => (Key: g.Key, Items: g.OrderByDescending(r => r.AtUtc).ToList()))
                 .Where(g => g.Items.Count >= 2)
                 .OrderByDescending(g => g.Items.Count)
                 .ThenByDescending(g => g.Items[0].AtUtc)
                 .ThenBy(g => g.Key, StringComparer.Ordinal)
                 .Take(MaxPrograms)
                 .Select(g => g.Items)
                 .ToList();
    }
}
