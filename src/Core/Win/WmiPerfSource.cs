using System;
using System.Threading;
using PCSolver.Core.Collect;

namespace PCSolver.Core.Win
{
    /// <summary>운영 PerfOS 공급원 — CIM 이름 공간에 직접 묻는다.
    /// <para>수치는 관리개체가 이미 계산해 둔 Win32_PerfFormattedData_*를 쓴다.</para>
    /// </summary>
    public sealed class WmiPerfSource : IPerfSource
    {
        /// <summary>
        /// Used to scale per-process CPU, which is summed across cores; with 8 cores a reading of
        /// 400 becomes 50.
        /// </summary>
        readonly int _cores = Math.Max(1, Environment.ProcessorCount);        // 0으로 나누지 않게 최소 1
        bool _procFailLogged, _diskFailLogged;

        /// <summary>
        /// Throws when CPU or memory totals cannot be read; disk and per-process failures only
        /// leave those parts empty.
        /// </summary>
        public PerfSample Sample()
        {
            var cancel = CancellationToken.None;
            var ps = new PerfSample();

            double cpu = -1;
            foreach (var o in Wmi.Query("SELECT PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name = '_Total'", cancel))
            { cpu = Wmi.Long(o, "PercentProcessorTime"); break; }
            if (cpu < 0) throw new InvalidOperationException("CPU 사용률이 없음");        // CPU를 모르면 이 표본을 버림
            ps.CpuPct = Clamp(cpu);

            long total = 0, free = 0;
            foreach (var o in Wmi.Query("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem", cancel))
            { total = Wmi.Long(o, "TotalVisibleMemorySize"); free = Wmi.Long(o, "FreePhysicalMemory"); break; }
            if (total <= 0) throw new InvalidOperationException("메모리 크기가 없음");
            // Units are KiB on both sides, so the ratio is unit-free; total 16000000 and free
            // 4000000 gives 75.
            ps.MemPct = Clamp((total - free) * 100.0 / total);

            // 디스크 "바쁨"은 — 디스크 처리량이 아님을 이름으로 밝힌다. 물리 디스크 합계 인스턴스가
            // 유휴 시간(%)을 가질 때만 수치를 둔다(없으면 null=모름, 0%로 가짜 냄 안 함).
            try
            {
                foreach (var o in Wmi.Query(
                    "SELECT PercentIdleTime FROM Win32_PerfFormattedData_PerfDisk_PhysicalDisk WHERE Name = '_Total'", cancel))
                {
                    if (!o.TryGetValue("PercentIdleTime", out var v) || v is null) break;
                    // Busy is the complement of idle: 30% idle gives 70% busy.
                    ps.DiskBusyPct = Clamp(100 - Wmi.Long(o, "PercentIdleTime"));
                    break;
                }
            }
            catch (Exception ex)
            {
                // Logged once per instance so repeated sampling does not flood the log.
                if (!_diskFailLogged)
                    Log.Write("느림 재기", "디스크 바쁜 시간을 읽지 못함(모름으로 둠): " + ex.GetType().Name);
                _diskFailLogged = true;
            }

            // 프로세스 표본 실패는 전체 표본을 막지 않는다.
            // "_Total"·"Idle" 예약 인스턴스는 제외. CPU%는 여기서 코어 수로 정규화.
            try
            {
                foreach (var o in Wmi.Query(
                    "SELECT Name, PercentProcessorTime, WorkingSetPrivate, IODataBytesPersec FROM Win32_PerfFormattedData_PerfProc_Process", cancel))
                {
                    string name = Wmi.Str(o, "Name");
                    // The process list is filtered by these names as well as empty ones.
                    if (string.IsNullOrEmpty(name) || name == "_Total" || name == "Idle") continue;
                    double cpuInst = Clamp(Wmi.Long(o, "PercentProcessorTime") / (double)_cores);   // 코어 합계 기준 값을 0..100으로
                    // Bytes to MiB: 52428800 gives 50.
                    double memMiB  = Wmi.Long(o, "WorkingSetPrivate") / (1024.0 * 1024.0);
                    double diskKbps = Wmi.Long(o, "IODataBytesPersec") / 1024.0;                 // 입출력 데이터 바이트/초(KiB)
                    ps.Procs.Add((PerfSampler.BaseName(name), cpuInst, memMiB, diskKbps));
                }
            }
            catch (Exception ex)
            {
                if (!_procFailLogged)
                    Log.Write("느림 재기", "프로그램별 수치를 읽지 못함: " + ex.GetType().Name);
                _procFailLogged = true;
            }

            return ps;
        }

        // 합성·음수 인스턴스는 0~100 밖으로 새지 않음(단일 폴의 상식 검사)
        static double Clamp(double v) => Math.Max(0, Math.Min(100, v));
    }
}
