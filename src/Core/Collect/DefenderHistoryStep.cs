/*
 * Reads Windows Defender's threat list and its detection history over WMI and merges both into one
 * DefenderThreat per ThreatID, which Run stores in ctx.Adware.DefenderThreats. The MSFT_MpThreat
 * rows set the name and whether the threat is still active. The detection rows move DetectedUtc to
 * the latest detection. Rows from both classes add file paths through AddFiles. Threat is the
 * shared get-or-create on the byId dictionary, so rows from either query can create an entry, and
 * both queries stop when ctx.Cancel is signalled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace PCSolver.Core.Collect
{
    /// <summary>
    /// 윈도우 백신 기록 — 윈도우 보안(Defender)이 찾은 위협(MSFT_MpThreat)과 그 탐지 기록(MSFT_MpThreatDetection).
    /// 위협 하나에 탐지가 여럿이면 가장 최근 탐지 시각과 모든 파일을 모은다. 30일이 지난 것은 판정에서 거른다.
    /// </summary>
    public sealed class DefenderHistoryStep : ICollectStep
    {
        private const string Namespace = @"root\Microsoft\Windows\Defender";

        public string Name => "윈도우 백신 기록";

        public void Run(ScanContext ctx)
        {
            // Keyed by ThreatID so both queries fill the same entry; an id seen only among
            // detections still gets one, with Name and Active left unset.
            var byId = new Dictionary<long, DefenderThreat>();
            foreach (var r in Wmi.Query(Namespace, "SELECT ThreatID, ThreatName, IsActive, Resources FROM MSFT_MpThreat", ctx.Cancel))
            {
                var t = Threat(byId, Wmi.Long(r, "ThreatID"));
                t.Name = Wmi.Str(r, "ThreatName");
                object active;
                // Active is true only when IsActive is present and really a bool true; a missing
                // or null value counts as not active.
                t.Active = r.TryGetValue("IsActive", out active) && active is bool && (bool)active;
                AddFiles(t, r);
            }
            foreach (var r in Wmi.Query(Namespace, "SELECT ThreatID, InitialDetectionTime, Resources FROM MSFT_MpThreatDetection", ctx.Cancel))
            {
                var t = Threat(byId, Wmi.Long(r, "ThreatID"));
                string when = Wmi.Str(r, "InitialDetectionTime");
                if (when != null)
                {
                    var utc = ManagementDateTimeConverter.ToDateTime(when).ToUniversalTime();
                    // With several detections the latest wins: detections on the 3rd and the 10th
                    // leave the 10th.
                    if (t.DetectedUtc == null || utc > t.DetectedUtc.Value) t.DetectedUtc = utc;
                }
                AddFiles(t, r);
            }

            ctx.Adware.DefenderThreats = new List<DefenderThreat>(byId.Values);
            Log.Write("점검 - " + Name, "찾은 위협 " + byId.Count + "개 (아직 처리 안 된 것 " + byId.Values.Count(t => t.Active) + "개)");
        }

        private static DefenderThreat Threat(Dictionary<long, DefenderThreat> byId, long id)
        {
            DefenderThreat t;
            if (!byId.TryGetValue(id, out t))
                byId[id] = t = new DefenderThreat { ThreatId = id.ToString(System.Globalization.CultureInfo.InvariantCulture), Files = new List<string>() };
            return t;
        }

        /// <summary>
        /// Resources 는 "file:_C:\…\a.exe" · "containerfile:_…" · "regkey:_…" 꼴이다 — 파일만 앞머리를 떼어 모은다.
        /// </summary>
        private static void AddFiles(DefenderThreat t, Dictionary<string, object> row)
        {
            object raw;
            var resources = row.TryGetValue("Resources", out raw) ? raw as string[] : null;
            if (resources == null) return;
            foreach (var res in resources)
            {
                if (res == null) continue;
                int cut = res.IndexOf(":_", StringComparison.Ordinal);
                // A cut of 0 or -1 (no ":_", or nothing before it) skips the entry, so kind is
                // never empty.
                if (cut <= 0) continue;
                string kind = res.Substring(0, cut);
                if (!kind.Equals("file", StringComparison.OrdinalIgnoreCase) && !kind.Equals("containerfile", StringComparison.OrdinalIgnoreCase)) continue;
                // "file:_C:\x\a.exe" gives cut 4 and the file "C:\x\a.exe".
                string file = res.Substring(cut + 2).Trim();
                // Paths are compared without case, so the same file named by both queries is
                // listed once.
                if (file.Length > 0 && !t.Files.Contains(file, StringComparer.OrdinalIgnoreCase)) t.Files.Add(file);
            }
        }
    }
}
