using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PCSolver.Core
{
    /// <summary>
    /// 1분 성능 측정(PerfSummary)을 느림 줄(perf:cpu · perf:mem · perf:disk)로 — 평균이 기준을 넘을 때만.
    /// 고치기는 없다: 무엇이 자원을 쓰는지 보여 주고 손님과 정한다.
    /// </summary>
    public static class PerfJudge
    {
        /// <summary>측정 내내 평균 CPU 가 이만큼 넘으면 느림.</summary>
        internal const double CpuLimit = 70;
        internal const double MemLimit = 85;
        internal const double DiskLimit = 80;
        private const string Sep = " · ";

        /// <summary>측정 결과를 결과에 싣고(Perf) 느림 줄을 더한다. 하나도 못 쟀으면(null) 줄 없음.</summary>
        public static void Attach(ScanResult r, PerfSummary p)
        {
            r.Perf = p;
            r.Findings.AddRange(Judge(p));
        }

        public static List<Finding> Judge(PerfSummary p)
        {
            var list = new List<Finding>();
            if (p == null) return list;
            string span = Num(p.Seconds) + "초 동안 ";

            if (p.CpuAvgPct >= CpuLimit)
                list.Add(Row("perf:cpu", "CPU 를 많이 씀", span + "평균 " + Num(p.CpuAvgPct) + "% · 최대 " + Num(p.CpuMaxPct) + "%",
                    p.TopCpu, t => Num(t.AvgPct) + "% (최대 " + Num(t.MaxPct) + "%)"));
            if (p.MemAvgPct >= MemLimit)
                list.Add(Row("perf:mem", "메모리가 모자람", span + "평균 " + Num(p.MemAvgPct) + "% 사용",
                    p.TopMemory, t => Num(t.AvgMb) + "MB"));
            if (p.DiskBusyAvgPct >= DiskLimit)
                list.Add(Row("perf:disk", "디스크가 쉴 틈이 없음", span + "평균 " + Num(p.DiskBusyAvgPct.Value) + "% 바쁨",
                    p.TopDisk, t => Num(t.AvgKbps) + "KB/s"));
            return list;
        }

        // 제목에는 가장 많이 쓴 프로그램, 근거에는 위 3개까지
        private static Finding Row(string id, string what, string overall, List<PerfTop> top, System.Func<PerfTop, string> amount)
        {
            var rows = (top ?? new List<PerfTop>()).Where(t => t != null && !string.IsNullOrWhiteSpace(t.Name)).Take(3).ToList();
            var lines = new List<string> { overall };
            if (rows.Count > 0)
                lines.Add("많이 쓴 프로그램: " + string.Join(", ", rows.Select(t => t.Name + " " + amount(t))));
            lines.Add("손님이 아는 프로그램인지, 꼭 켜 둘 것인지 여쭤 보세요");
            return new Finding
            {
                Id = id,
                Category = Category.PcHealth,
                Severity = Severity.Caution,
                Title = what + (rows.Count > 0 ? " — " + rows[0].Name : ""),
                Detail = string.Join(Sep, lines),
            };
        }

        private static string Num(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
    }
}
