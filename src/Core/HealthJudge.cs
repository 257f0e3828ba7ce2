/*
 * Turns one HealthInputs snapshot into a flat list of findings, in a fixed order: one finding per
 * non-null disk, then one per drive whose size and free space are known, then a blue-screen
 * summary, then whatever CrashJudge adds. The disk pass shares one id-count dictionary across all
 * JudgeDisk calls, so the ids are unique only within a single Judge call. The dumpDriverEnabled
 * flag is not used here; it is only passed to both CrashJudge calls.
 */
using System;
using System.Collections.Generic;
using PCSolver.Core.Judge;

namespace PCSolver.Core
{
    /// <summary>
    /// Turns raw physical PC health inputs into findings.
    ///
    /// Reports disk health facts, low free space, and the count of recent
    /// crash records.
    /// </summary>
    public static class HealthJudge
    {
        /// <summary>
        /// Binary gibibyte; Size divides by it, so its "GB" and "TB" labels show GiB and TiB
        /// values.
        /// </summary>
        const long GiB = 1024L * 1024 * 1024;

        /// <summary> Free-space percentage below which the finding appears. </summary>
        internal const double FreePctLimit = 10.0;
        /// <summary> Free-byte floor below which the finding appears. </summary>
        internal const long FreeBytesLimit = 10L * GiB;
        /// <summary>
        /// Percentage of rated life at or above which a disk gets a danger reason; a negative
        /// LifeUsedPct means unknown and never reaches it.
        /// </summary>
        const int LifeUsedDanger = 90;

        public static List<Finding> Judge(HealthInputs h)
        {
            // Callers that do not know the dump driver state are treated as if it is on.
            return Judge(h, dumpDriverEnabled: true);
        }

        public static List<Finding> Judge(HealthInputs h, bool dumpDriverEnabled)
        {
            var findings = new List<Finding>();
            // A null input gives an empty list rather than an exception.
            if (h == null) return findings;

            // Counts how often each base disk id has been seen, so that identical disks do not
            // share an id.
            var diskIds = new Dictionary<string, int>();
            if (h.Disks != null)
            {
                foreach (DiskHealthInfo d in h.Disks)
                {
                    if (d == null) continue;
                    // JudgeDisk never returns null, so every non-null disk produces exactly one
                    // finding.
                    findings.Add(JudgeDisk(d, diskIds));
                }
            }

            if (h.Drives != null)
            {
                foreach (DriveSpace dr in h.Drives)
                {
                    // JudgeDrive returns null when the size or free space is unknown, and that
                    // drive is left out.
                    Finding f = dr == null ? null : JudgeDrive(dr);
                    if (f != null) findings.Add(f);
                }
            }

            // A negative count means the crash count could not be read, so no finding is added;
            // zero still adds an Ok finding.
            int bugchecks = CrashJudge.BugCheckCount(h, dumpDriverEnabled);
            if (bugchecks >= 0) findings.Add(JudgeBugChecks(bugchecks));

            findings.AddRange(CrashJudge.Judge(h, dumpDriverEnabled));

            return findings;
        }

        private static Finding JudgeDisk(DiskHealthInfo d, Dictionary<string, int> ids)
        {
            string letters = (d.Letters ?? "").Trim();
            string model = (d.Model ?? "").Trim();
            // Drive letters are preferred as the display name, then the model, then a fixed
            // fallback.
            string name = letters.Length > 0 ? letters
                        : model.Length > 0 ? model
                        : "이름 없는";

            var f = new Finding
            {
                Id       = UniqueId("health:disk:" + model + "|" + letters, ids),
                Category = Category.PcHealth,
            };

            // An unreadable disk is reported as Ok, not as a warning. The model is added in
            // parentheses only when the letters are the name, since otherwise it already is the
            // name.
            if (!d.ReadOk)
            {
                f.Severity = Severity.Ok;
                f.Title    = name + " 디스크 건강 상태";
                f.Detail   = "건강 정보를 읽을 수 없는 장치"
                           + (model.Length > 0 && letters.Length > 0 ? " (" + model + ")" : "");
                return f;
            }

            var bad = new List<string>();
            if (d.PredictFailure)   bad.Add("윈도우가 이 디스크의 고장을 예측함");
            if (d.CriticalWarning)  bad.Add("저장 장치가 스스로 위험 신호를 켬");
            // Negative spare values mean unknown. For example, spare 5 with a threshold of 10 adds
            // a reason.
            if (d.SparePct >= 0 && d.SpareThreshold >= 0 && d.SparePct < d.SpareThreshold)
                                    bad.Add("예비 영역이 기준 아래 (남은 " + d.SparePct + "%, 기준 "
                                            + d.SpareThreshold + "%)");
            if (d.MediaErrors > 0)  bad.Add("저장 장치가 스스로 기록한 데이터 오류 " + d.MediaErrors + "건");
            if (d.Reallocated > 0)  bad.Add("불량 부분을 대체한 기록 " + d.Reallocated + "건");
            if (d.Pending > 0)      bad.Add("읽기에 실패해 불량이 의심되는 부분(대기 섹터) " + d.Pending + "건");
            if (d.Uncorrectable > 0) bad.Add("고칠 수 없는 읽기 오류 " + d.Uncorrectable + "건");
            if (d.LifeUsedPct >= LifeUsedDanger) bad.Add("수명의 " + d.LifeUsedPct + "% 사용");

            // Cable faults are a separate sentence, never a reason for danger.
            // A CRC error is the drive telling us the link corrupted a
            // transfer — a dirty connector or a marginal cable — and that
            // says nothing about whether the medium is failing.
            bool cable = d.CrcErrors != 0;

            // Any one reason makes the finding a danger. The cable note is only added after the
            // disk reasons, as an extra line.
            if (bad.Count > 0)
            {
                if (cable) bad.Add("연결 오류가 기록됨 — 케이블·연결 단자 확인");
                f.Severity = Severity.Danger;
                f.Title    = name + " 디스크 고장 위험";
                f.Detail   = string.Join(" · ", bad);
            }
            else if (cable)
            {
                f.Severity = Severity.Caution;
                f.Title    = name + " 디스크 연결 오류";
                f.Detail   = "연결 오류가 기록됨 — 케이블·연결 단자 확인 (" + d.CrcErrors + "건)";
            }
            else if (d.HasRealloc || d.HasMedia)
            {
                f.Severity = Severity.Ok;
                f.Title    = name + " 디스크 건강 정상";
                f.Detail   = d.LifeUsedPct >= 0
                    ? "읽은 건강 정보에서 이상 없음 · 수명의 " + d.LifeUsedPct + "% 사용"
                    : "읽은 건강 정보에서 이상 없음";
            }
            else
            {
                f.Severity = Severity.Ok;
                f.Title    = name + " 디스크 읽은 항목에 이상 없음";
                f.Detail   = "불량 부분을 대체한 기록·데이터 오류 수는 이 장치가 알려 주지 않아 확인하지 못함"
                           + (d.LifeUsedPct >= 0 ? " · 수명의 " + d.LifeUsedPct + "% 사용" : "");
            }

            return f;
        }

        private static string UniqueId(string id, Dictionary<string, int> seen)
        {
            int n;
            // For example, the first "health:disk:M|C:" is returned unchanged, the second comes
            // back as "#2" and the third as "#3".
            if (!seen.TryGetValue(id, out n))
            {
                seen[id] = 1;
                return id;
            }
            seen[id] = n + 1;
            return id + "#" + (n + 1);
        }

        private static Finding JudgeDrive(DriveSpace dr)
        {
            // Checking that TotalBytes is positive also rules out dividing by zero below.
            if (dr.TotalBytes <= 0) return null;              // no size, no message
            if (dr.FreeBytes   <  0) return null;             // free space unknown — nothing to warn about

            // For example, 8 GiB free of 500 GiB gives 1.6 percent, which trips both reasons: "전체
            // 500GB 중 8GB 남음 (1.6%) - 여유가 10% 미만, 여유가 10GB 미만".
            double pct = dr.FreeBytes * 100.0 / dr.TotalBytes;
            string drive = string.IsNullOrEmpty(dr.Letter) ? "드라이브" : dr.Letter;
            string detail = "전체 " + Size(dr.TotalBytes) + " 중 " + Size(dr.FreeBytes)
                          + " 남음 (" + pct.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%)";

            var f = new Finding { Id = "health:free:" + drive, Category = Category.PcHealth };

            var reasons = new List<string>();
            if (pct < FreePctLimit) reasons.Add("여유가 10% 미만");
            if (dr.FreeBytes < FreeBytesLimit) reasons.Add("여유가 10GB 미만");

            if (reasons.Count > 0)
            {
                f.Severity = Severity.Caution;
                f.Title    = drive + " 여유 공간이 적음";
                f.Detail   = detail + " - " + string.Join(", ", reasons);
            }
            else
            {
                f.Severity = Severity.Ok;
                f.Title    = drive + " 여유 공간 정상";
                f.Detail   = detail;
            }
            return f;
        }

        private static string Size(long bytes)
        {
            double gb = bytes / (double)GiB;
            // For example, 1536 GiB shows as "1.5TB"; the "0.#" format drops a trailing ".0".
            if (gb >= 1024)
                return (gb / 1024).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "TB";
            return gb.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "GB";
        }

        private static Finding JudgeBugChecks(int count)
        {
            var f = new Finding { Id = "health:bugcheck", Category = Category.PcHealth };
            // Any crash at all raises a caution; the count itself comes from CrashJudge.
            if (count > 0)
            {
                f.Severity = Severity.Caution;
                f.Title    = "최근 30일에 블루스크린 " + count + "번";
                f.Detail   = "윈도우가 오류로 갑자기 다시 시작된 기록이 " + count + "건 있습니다";
            }
            else
            {
                f.Severity = Severity.Ok;
                f.Title    = "최근 30일 블루스크린 없음";
                f.Detail   = "윈도우가 오류로 갑자기 다시 시작된 기록이 없습니다";
            }
            return f;
        }
    }
}
