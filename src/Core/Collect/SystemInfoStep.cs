/*
 * Fills the shared ctx.Result.System record from three WMI queries on root\cimv2 (operating
 * system, computer system and processor), reading only the first row of each, then writes one
 * summary line to the log. Build adds the registry's update revision to the build number. A field
 * whose query returns no row keeps its earlier value.
 */
using System;
using System.Globalization;
using System.Management;
using Microsoft.Win32;

namespace PCSolver.Core.Collect
{
    /// <summary>PC 기본 정보 — 윈도우 이름 · 빌드, 제조사 · 모델, CPU, 메모리 크기 · 사용률, 켜진 지 며칠.</summary>
    public sealed class SystemInfoStep : ICollectStep
    {
        public string Name => "PC 기본 정보";

        public void Run(ScanContext ctx)
        {
            var s = ctx.Result.System;
            foreach (var r in Wmi.Query("SELECT Caption, BuildNumber, TotalVisibleMemorySize, FreePhysicalMemory, LastBootUpTime FROM Win32_OperatingSystem", ctx.Cancel))
            {
                s.WindowsName = Wmi.Str(r, "Caption")?.Trim();
                s.WindowsBuild = Build(Wmi.Str(r, "BuildNumber"));
                // Both sizes are in KiB, so the ratio needs no unit change.
                long total = Wmi.Long(r, "TotalVisibleMemorySize"), free = Wmi.Long(r, "FreePhysicalMemory");
                // Example: total 16,000,000 and free 4,000,000 give 75.0. A zero total, as from a
                // missing field, skips this and avoids dividing by zero.
                if (total > 0) s.MemoryUsedPct = Math.Round((total - free) * 100.0 / total, 1);
                string boot = Wmi.Str(r, "LastBootUpTime");
                if (boot != null)
                    s.UptimeDays = Math.Round((DateTime.UtcNow - ManagementDateTimeConverter.ToDateTime(boot).ToUniversalTime()).TotalDays, 1);
                break;
            }
            foreach (var r in Wmi.Query("SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem", ctx.Cancel))
            {
                string maker = Wmi.Str(r, "Manufacturer")?.Trim(), model = Wmi.Str(r, "Model")?.Trim();
                // Gives the maker alone, the model alone, or both joined by a space; an empty
                // maker with a null model gives null.
                s.Model = string.IsNullOrEmpty(maker) ? model : string.IsNullOrEmpty(model) ? maker : maker + " " + model;
                s.MemoryBytes = Wmi.Long(r, "TotalPhysicalMemory");
                break;
            }
            foreach (var r in Wmi.Query("SELECT Name FROM Win32_Processor", ctx.Cancel))
            {
                s.Cpu = Wmi.Str(r, "Name")?.Trim();
                break;
            }
            // Shifting right by 20 turns bytes into MiB, e.g. 17,179,869,184 becomes 16384.
            Log.Write("점검 - " + Name, (s.WindowsName ?? "윈도우 이름 모름") + " " + s.WindowsBuild + ", " + (s.Model ?? "모델 모름")
                + ", " + (s.Cpu ?? "CPU 모름") + ", 메모리 " + (s.MemoryBytes >> 20) + "MB (" + s.MemoryUsedPct.ToString("0.#", CultureInfo.InvariantCulture)
                + "% 사용), 켜진 지 " + s.UptimeDays.ToString("0.#", CultureInfo.InvariantCulture) + "일");
        }

        /// <summary>빌드 번호에 누적 업데이트 번호(UBR)를 붙인다: 19045 → 19045.4046. UBR 을 못 읽으면 빌드 번호만.</summary>
        private static string Build(string buildNumber)
        {
            if (string.IsNullOrWhiteSpace(buildNumber)) return null;
            // The 64-bit view keeps a 32-bit process from reading a redirected copy of the key.
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false))
            {
                object ubr = k == null ? null : k.GetValue("UBR");
                // UBR is a DWORD and arrives boxed as int; a missing key or any other type leaves
                // the bare build.
                return buildNumber.Trim() + (ubr is int ? "." + ((int)ubr).ToString(CultureInfo.InvariantCulture) : "");
            }
        }
    }
}
