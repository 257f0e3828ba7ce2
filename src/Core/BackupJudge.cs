using System;
using System.Collections.Generic;

namespace PCSolver.Core
{
    /// <summary>
    /// Turns a <see cref="BackupStatus"/> into the one `백업 상태` finding.
    ///
    /// It is shown so the customer knows to make a restore point before the
    /// next repair.
    /// </summary>
    public static class BackupJudge
    {
        public const string Id = "backup:status";

        /// <summary>Older than this and the "last snapshot" is worth naming.</summary>
        public const int StaleDays = 30;

        /// <summary>
        /// Middle dot with spaces either side — the same separator the
        /// startup-apps findings use for their detail lines.
        /// </summary>
        private const string Sep = " · ";

        /// <summary>
        /// Always returns one finding, or none when the status is null. The checks below are
        /// ordered: restore off beats zero points, which beats a stale last point.
        /// </summary>
        public static List<Finding> Judge(BackupStatus b, DateTime nowUtc)
        {
            var findings = new List<Finding>();
            if (b == null) return findings;

            // `null` means we could not read the setting, which is not the
            // same as knowing it is off.
            var f = new Finding
            {
                Id = Id,
                Category = Category.PcHealth,
                Severity = Severity.Ok,
            };

            string bad = null;              // null = nothing to be worried about
            // Compared with false and true explicitly because RestoreOn is nullable; an unknown
            // setting raises no concern.
            if (b.RestoreOn == false)
            {
                bad = b.RestorePolicyOff ? "시스템 복원이 회사 정책으로 꺼져 있음"
                                         : "시스템 복원이 꺼져 있음";
            }
            else if (b.RestoreOn == true && !b.RestoreNeedsAdmin && b.RestorePoints == 0)
            {
                bad = "복원 지점이 하나도 없음";
            }
            else if (b.RestoreOn == true && b.RestoreLastUtc != null &&
                     DaysAgo(b.RestoreLastUtc.Value, nowUtc) > StaleDays)
            {
                bad = "마지막 복원 지점이 " + DaysAgo(b.RestoreLastUtc.Value, nowUtc) + "일 전";
            }

            var lines = new List<string>
            {
                RestoreText(b, nowUtc),
                FileHistoryText(b, nowUtc),
                OneDriveText(b),
            };

            // Only a concern adds the advice line; the status lines are always present, even when
            // all three are unknown.
            if (bad != null)
            {
                f.Severity = Severity.Caution;
                f.Title = bad;
                lines.Add("고치다 문제가 생기면 되돌릴 지점이 없습니다 — 고치기 전에 복원 지점을 만들어 두면 좋습니다");
            }
            else
            {
                f.Title = b.RestoreNeedsAdmin ? "백업 상태 (복원 지점은 권한 필요)"
                                              : "백업 상태";
            }

            f.Detail = string.Join(Sep, lines);
            findings.Add(f);
            return findings;
        }

        // ---- readable lines ------------------------------------------------

        static string RestoreText(BackupStatus b, DateTime nowUtc)
        {
            if (b.RestoreOn == false)
            {
                return "시스템 복원: 꺼짐"
                     + (b.RestorePolicyOff ? " (회사 정책)" : "");
            }
            // Reached with RestoreOn null as well as true, so the unknown case still reports
            // points.
            string on = b.RestoreOn == true ? "시스템 복원: 켜짐" : "시스템 복원: 켜짐 여부 모름";
            if (b.RestoreNeedsAdmin) return on + ", 복원 지점은 권한 필요";
            // A negative count means the points could not be read.
            if (b.RestorePoints < 0) return on + ", 복원 지점 모름";
            if (b.RestorePoints == 0) return on + ", 복원 지점 없음";
            return on + ", 복원 지점 " + b.RestorePoints + "개"
                 + (b.RestoreLastUtc != null ? " (마지막 " + When(b.RestoreLastUtc.Value, nowUtc) + ")" : "");
        }

        static string FileHistoryText(BackupStatus b, DateTime nowUtc)
        {
            if (b.FileHistoryOn == null) return "파일 히스토리: 모름";
            if (b.FileHistoryOn == false) return "파일 히스토리: 안 씀";
            return "파일 히스토리: 씀"
                 + (b.FileHistoryLastUtc != null ? " (마지막 " + When(b.FileHistoryLastUtc.Value, nowUtc) + ")" : "");
        }

        /// <summary>
        /// Whether OneDrive is signed in and which folders it is backing up.
        /// </summary>
        static string OneDriveText(BackupStatus b)
        {
            if (b.OneDriveSignedIn == null) return "OneDrive: 모름";
            if (b.OneDriveSignedIn == false) return "OneDrive: 로그인 안 됨";
            // Signed in but folder list unreadable, so nothing is said about which folders are
            // covered.
            if (b.OneDriveFolders == null) return "OneDrive: 로그인됨";
            // An empty list is known, not unknown: nothing is backed up.
            if (b.OneDriveFolders.Count == 0)
                return "OneDrive: 로그인됨, 바탕화면 · 문서는 OneDrive 밖(백업 안 됨)";
            return "OneDrive: 로그인됨, " + string.Join(Sep, b.OneDriveFolders) + " 백업 중";
        }

        static string When(DateTime utc, DateTime nowUtc)
        {
            int ago = DaysAgo(utc, nowUtc);
            // Shown in UTC+9 with fixed month and day order, so the date does not follow the
            // machine's culture.
            return utc.AddHours(9).ToString("M월 d일", System.Globalization.CultureInfo.InvariantCulture)
                 + (ago <= 0 ? ", 오늘" : ", " + ago + "일 전");
        }

        /// <summary>
        /// Whole days, rounded down: 47 hours ago is 1 day.
        /// </summary>
        static int DaysAgo(DateTime utc, DateTime nowUtc) =>
            (int)Math.Floor((nowUtc - utc).TotalDays);
    }
}
