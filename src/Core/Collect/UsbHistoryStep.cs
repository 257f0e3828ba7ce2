using System;
using System.Collections.Generic;
using System.Linq;

namespace PCSolver.Core.Collect
{
    /// <summary>
    /// USB 연결 기록 — 최근 7일 동안 USB 프린터 장치(USBPRINT\…)가 새로 시작된 횟수(Kernel-PnP 410).
    /// PC 를 켜면서 함께 시작된 것은 다시 꽂힌 것이 아니므로, 켜진 뒤(Kernel-General 12) 몇 분 안의 것은 뺀다.
    /// </summary>
    public sealed class UsbHistoryStep : ICollectStep
    {
        internal const string StartQuery = "*[System[(EventID=410) and TimeCreated[timediff(@SystemTime) <= 604800000]]]";
        internal const string BootQuery = "*[System[Provider[@Name='Microsoft-Windows-Kernel-General'] and (EventID=12) and TimeCreated[timediff(@SystemTime) <= 604800000]]]";

        /// <summary>PC 가 켜진 뒤 이만큼 안에 시작된 장치는 켜면서 시작된 것으로 본다.</summary>
        public static readonly TimeSpan BootSettle = TimeSpan.FromMinutes(5);

        private sealed class Hit { public DateTime AtUtc; }

        public string Name => "USB 연결 기록";

        public void Run(ScanContext ctx)
        {
            int seen;
            var starts = CrashLogReader.Read("Microsoft-Windows-Kernel-PnP/Configuration", StartQuery, (r, at) =>
            {
                string device = CrashLogReader.FirstText(r);
                return device != null && device.StartsWith(@"USBPRINT\", StringComparison.OrdinalIgnoreCase) ? new Hit { AtUtc = at } : null;
            }, ctx.Cancel, false, out seen);
            var boots = CrashLogReader.Read("System", BootQuery, (r, at) => new Hit { AtUtc = at }, ctx.Cancel, false, out seen);

            int n = Reconnects(starts.Select(h => h.AtUtc), boots.Select(h => h.AtUtc));
            ctx.Printer.UsbReconnects7d = n;
            Log.Write("점검 - " + Name, "USB 프린터 시작 " + starts.Count + "번 중 켜면서 시작된 것을 뺀 " + n + "번 (최근 7일, PC 켜짐 " + boots.Count + "번)");
        }

        /// <summary>장치 시작 시각 가운데 PC 가 켜진 뒤 BootSettle 안에 든 것을 뺀 수.</summary>
        public static int Reconnects(IEnumerable<DateTime> startsUtc, IEnumerable<DateTime> bootsUtc)
        {
            var boots = bootsUtc.ToList();
            return startsUtc.Count(s => !boots.Any(b => s >= b && s - b < BootSettle));
        }
    }
}
