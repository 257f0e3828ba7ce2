using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PCSolver.Core
{
    /// <summary>
    /// 느린 PC 의 원인을 찾는 성능 표본 수집. 정해진 기간 동안 일정 간격으로 표본을 읽어
    /// 전체 CPU·메모리·디스크 사용률과 자원을 많이 쓴 프로그램 상위 목록으로 요약한다.
    /// 기본 60초·5초 간격은 호출자가 바꿀 수 있다.
    /// </summary>
    public static class PerfSampler
    {
        /// <summary>기본 기간 60초·간격 5초.</summary>
        public static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(60);
        public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(5);

        /// <summary>상위 프로그램을 최대 몇 개까지 낼지(CPU·메모리·디스크 각각).</summary>
        public const int TopCount = 5;

        /// <summary>
        /// src 를 duration/interval 회(최소 1회) 읽어 요약한다. 한 번 읽기에 실패해도 그 표본만 건너뛰고 이어 간다.
        /// 취소되면 그때까지 읽은 표본으로 요약하고, 표본이 하나도 없으면 null 을 돌려준다.
        /// sleep 을 주지 않으면 취소되는 즉시 깨는 대기를 쓴다.
        /// </summary>
        /// <param name="secondsLeft">남은 초를 받는 쪽. 받는 쪽이 던져도 측정은 이어 간다.</param>
        public static PerfSummary Run(IPerfSource src, TimeSpan duration, TimeSpan interval, CancellationToken ct,
            Action<int> secondsLeft, Action<TimeSpan> sleep = null)
        {
            if (src == null) throw new ArgumentNullException(nameof(src));
            if (interval <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(interval));
            // The default wait wakes as soon as the token is cancelled, so a stop does not sit out
            // the rest of the interval.
            sleep ??= t => ct.WaitHandle.WaitOne(t);

            // Example: 60 s over 5 s gives 12 reads; 7 s over 5 s rounds to 1, and a zero or very
            // short duration still gives 1 read.
            int iterations = Math.Max(1, (int)Math.Round(duration.TotalSeconds / interval.TotalSeconds));
            var samples = new List<PerfSample>(iterations);
            int taken = 0;

            Tell(secondsLeft, iterations * interval.TotalSeconds);
            for (int i = 0; i < iterations; i++)
            {
                if (ct.IsCancellationRequested) break;
                // Counts attempts, not successes, so a failed or null read still uses up its slot
                // in the remaining time and in the summary span.
                taken++;
                try { var s = src.Sample(); if (s != null) samples.Add(s); }   // null=이번 표본 읽기 실패(건너뜀)
                catch (Exception ex) { Log.Write("느림 재기", $"한 번 읽지 못함(건너뜀): {ex.GetType().Name}"); }

                // 남은 초 = 아직 읽지 않은 횟수 × 간격
                Tell(secondsLeft, (iterations - taken) * interval.TotalSeconds);
                // No wait after the last read, and none once cancelled, so a stop or the end never
                // costs an extra interval.
                if (i < iterations - 1 && !ct.IsCancellationRequested) sleep(interval);
            }
            // With every read failed or cancelled before the first read, there is nothing to
            // summarise and the caller gets null.
            if (samples.Count == 0) return null;

            // 요약 구간 = 읽은 횟수 × 간격
            return Summarize(samples, taken * interval.TotalSeconds);
        }

        /// <summary>
        /// 남은 초를 알린다. 받는 쪽이 던져도 기록만 하고 넘어간다.
        /// </summary>
        private static void Tell(Action<int> secondsLeft, double seconds) {
            if (secondsLeft == null) return;
            // Rounded to whole seconds and never below zero, so the receiver never sees a negative
            // count.
            try { secondsLeft((int)Math.Round(Math.Max(0, seconds))); }
            catch (Exception ex) { Log.Write("느림 재기", $"남은 초를 받는 쪽이 던짐: {ex.GetType().Name}"); }
        }

        /// <summary>
        /// 인스턴스 이름 "chrome#3" 에서 "#숫자" 꼬리를 뗀 이름. 꼬리가 숫자만으로 되어 있지 않으면 그대로.
        /// </summary>
        public static string BaseName(string instance)
        {
            if (string.IsNullOrEmpty(instance)) return instance;
            int i = instance.LastIndexOf('#');
            // A '#' at the start or at the very end is not a tail: "#3" and "chrome#" come back
            // unchanged.
            if (i <= 0 || i == instance.Length - 1) return instance;
            for (int k = i + 1; k < instance.Length; k++)
                if (instance[k] < '0' || instance[k] > '9') return instance;   // 숫자가 아니면 꼬리가 아님
            // Example: "chrome#3" gives "chrome"; "a#b2" is returned whole because its tail is not
            // all digits.
            return instance.Substring(0, i);
        }

        /// <summary>
        /// 표본들을 요약한다 — 전체 사용률의 평균·최대와, 프로그램별로 모은 값에서 한 번이라도 0 을 넘긴 것만
        /// 평균 내림차순·최대 내림차순·이름 오름차순으로 위 몇 개씩.
        /// </summary>
        static PerfSummary Summarize(List<PerfSample> samples, double seconds)
        {
            int n = samples.Count;
            // 디스크 사용률은 수집 불가 시 null — 알 수 없음(null)과 0% 를 섞지 않는다.
            var diskVals = samples.Where(s => s.DiskBusyPct != null).Select(s => s.DiskBusyPct!.Value).ToList();

            // 표본별 {프로그램 이름 → (CPU합, 메모리합, 디스크합)}
            var perSample = new List<Dictionary<string, (double cpu, double mem, double dsk)>>(n);
            foreach (var s in samples) {
                // Names are merged case-insensitively, so instances that differ only in case add
                // up to one program in a sample.
                var agg = new Dictionary<string, (double cpu, double mem, double dsk)>(StringComparer.OrdinalIgnoreCase);
                foreach (var (name, cpu, mem, dsk) in s.Procs ?? new List<(string, double, double, double)>()) {
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // A missing name leaves prev as zeros, so the first value for a name is added
                    // to zero.
                    agg.TryGetValue(name, out var prev);
                    agg[name] = (prev.cpu + cpu, prev.mem + mem, prev.dsk + dsk);
                }
                perSample.Add(agg);
            }
            var names = perSample.SelectMany(d => d.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            List<PerfTop> Pick(Func<(double cpu, double mem, double dsk), double> pick, Func<string, double, double, PerfTop> make)
            {
                var rows = names.Select(name => {
                    var vals = perSample.Select(d => d.TryGetValue(name, out var v) ? pick(v) : 0.0).ToList();
                    // Example: 12 samples with 30% CPU in only 3 of them gives an average of 7.5
                    // and a max of 30.
                    return (name, avg: vals.Sum() / n, max: vals.Max());   // 중간 빠진 표본은 0 — 0을 낸 표본까지 센다
                }).Where(x => x.max > 0)
                .OrderByDescending(x => x.avg).ThenByDescending(x => x.max).ThenBy(x => x.name, StringComparer.Ordinal)
                .Take(TopCount);
                return rows.Select(x => make(x.name, R(x.avg), R(x.max))).ToList();
            }

            var ret = new PerfSummary {Seconds = R(seconds)};
            ret.CpuAvgPct = R(samples.Average(s => Pct(s.CpuPct)));
            ret.CpuMaxPct = R(samples.Max(s => Pct(s.CpuPct)));
            ret.MemAvgPct = R(samples.Average(s => Pct(s.MemPct)));
            // Average only over samples that had a disk value; with none, the result stays unknown
            // rather than 0%.
            ret.DiskBusyAvgPct = diskVals.Count != 0 ? (R(diskVals.Average(Pct)) as double?) : null;
            ret.TopCpu    = Pick(v => v.cpu, (name, avg, max) => new PerfTop {Name = name, AvgPct = avg, MaxPct = max});
            ret.TopMemory = Pick(v => v.mem, (name, avg, max) => new PerfTop {Name = name, AvgMb  = avg, MaxMb  = max});
            ret.TopDisk   = Pick(v => v.dsk, (name, avg, max) => new PerfTop {Name = name, AvgKbps = avg, MaxKbps = max});
            return ret;
        }

        /// <summary>
        /// Percentages are clamped to 0..100, and NaN counts as 0 so one bad reading cannot poison
        /// the average.
        /// </summary>
        static double Pct(double v) => double.IsNaN(v) ? 0 : Math.Max(0, Math.Min(100, v));
        // NaN·무한대는 0, 나머지는 소수 첫째 자리로 반올림
        static double R(double v) => double.IsNaN(v) || double.IsInfinity(v) ? 0 : Math.Round(v, 1);
    }
}
