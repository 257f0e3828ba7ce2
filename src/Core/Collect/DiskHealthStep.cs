using System;
using System.IO;
using System.Linq;
using PCSolver.Core.Disk;

namespace PCSolver.Core.Collect
{
    /// <summary>디스크 건강 — 물리 디스크마다 스스로 기록한 건강 정보(NVMe · SMART)를 읽는다. 윈도우 디스크의 종류도 적는다.</summary>
    public sealed class DiskHealthStep : ICollectStep
    {
        public string Name => "디스크 건강";

        public void Run(ScanContext ctx)
        {
            // A disk that stops answering would hold the scan, so the read runs bounded.
            var rows = Bounded.Run(Smart.Enumerate, TimeSpan.FromSeconds(60), ctx.Cancel);
            if (rows.Count == 0) throw new InvalidOperationException("디스크를 하나도 찾지 못함");
            ctx.Health.Disks = rows.Select(r => r.Health).ToList();

            string root = Path.GetPathRoot(Environment.SystemDirectory) ?? "";
            string system = root.Length >= 2 ? root.Substring(0, 2) : null;
            var sysDisk = system == null ? null : rows.FirstOrDefault(r =>
                (r.Letters ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Contains(system, StringComparer.OrdinalIgnoreCase));
            if (sysDisk != null) ctx.Result.System.SystemDiskKind = sysDisk.Kind;

            Log.Write("점검 - " + Name, string.Join(", ", rows.Select(r => "디스크 " + r.Number + " " + (r.Model ?? "모델 모름")
                + (string.IsNullOrEmpty(r.Letters) ? "" : " (" + r.Letters + ")") + " " + (r.Kind ?? "종류 모름")
                + (r.Source == DiskHealthSource.None ? " · 건강 정보 못 읽음" : " · " + r.Source))));
        }
    }
}
