/*
 * Turns collected storage-use data into exactly one "space:use" finding, or none when no data was
 * collected. It finds the Windows drive through the SystemDrive variable in the drive list and
 * totals the sizes marked cleanable. It builds detail lines for the drive total, each item and old
 * downloads, joined with " · ". Severity rises to Caution only when that drive's free space falls
 * under the HealthJudge limits. Size is the shared byte formatter for these lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PCSolver.Core
{
    /// <summary>
    /// 저장공간 사용처를 「space:use」 한 줄로 — 시스템 드라이브가 모자라면 주의, 아니면 정상.
    /// 무엇도 지우지 않으므로 고치기는 없다(어디를 비우면 되는지만 보여 준다).
    /// </summary>
    public static class SpaceJudge
    {
        public const string Id = "space:use";
        private const string Sep = " · ";

        /// <summary>사용처를 모으지 못했으면(null) 빈 목록.</summary>
        public static List<Finding> Judge(SpaceUse space, List<DriveSpace> drives)
        {
            var findings = new List<Finding>();
            // Null data yields no finding at all rather than an Ok one.
            if (space == null) return findings;

            // SpaceUseStep 이 센 드라이브 = 윈도우가 있는 드라이브
            string letter = (Environment.GetEnvironmentVariable("SystemDrive") ?? "").Trim();
            // A missing or blank variable falls back to "C:"; drive letters are compared after
            // trimming a trailing backslash, so "c:\" matches "C:".
            if (letter.Length == 0) letter = "C:";
            var drive = (drives ?? new List<DriveSpace>()).FirstOrDefault(d => d != null
                && string.Equals((d.Letter ?? "").Trim().TrimEnd('\\'), letter, StringComparison.OrdinalIgnoreCase));

            var items = (space.Items ?? new List<SpaceItem>()).Where(x => x != null).ToList();
            // Only cleanable items with a positive size are summed: items of 2GB (cleanable), -1
            // (cleanable, unknown) and 1GB (not cleanable) give 2GB.
            long cleanable = items.Where(x => x.Cleanable && x.Bytes > 0).Sum(x => x.Bytes);

            // Line order is drive total, then items largest first, with NeedsAdmin items keyed as
            // -1 so they sort after every counted size, then old downloads.
            var lines = new List<string>();
            // The total line is skipped when the drive is not in the list or its numbers are
            // unusable.
            if (drive != null && drive.TotalBytes > 0 && drive.FreeBytes >= 0)
                lines.Add(letter + " 전체 " + Size(drive.TotalBytes) + " 중 " + Size(drive.FreeBytes) + " 남음");
            // 큰 것부터 — 권한이 없어 못 센 것·모르는 것은 뒤로
            foreach (var x in items.OrderByDescending(x => x.NeedsAdmin ? -1 : x.Bytes))
                lines.Add(ItemText(x));
            // The installer part is added only inside the downloads line and only when some
            // installers were counted.
            if (space.OldDownloads > 0)
                lines.Add("90일 넘은 다운로드 " + space.OldDownloads + "개 " + Size(space.OldDownloadsBytes)
                    + (space.OldInstallers > 0 ? " (그중 설치 파일 " + space.OldInstallers + "개 " + Size(space.OldInstallersBytes) + ")" : ""));

            // Ok is the default; only the shortage branch below changes severity and title.
            var f = new Finding { Id = Id, Category = Category.PcHealth, Severity = Severity.Ok, Title = "저장공간 사용처" };
            if (drive != null && IsShort(drive))
            {
                f.Severity = Severity.Caution;
                // The cleanable amount is appended only when above zero, for example "C: 공간이 모자람 —
                // 비울 수 있는 것 2GB".
                f.Title = letter + " 공간이 모자람" + (cleanable > 0 ? " — 비울 수 있는 것 " + Size(cleanable) : "");
                lines.Add("휴지통 · 임시 폴더부터 비우고, 오래된 다운로드는 손님께 여쭤 정리하세요");
            }
            f.Detail = string.Join(Sep, lines);
            findings.Add(f);
            return findings;
        }

        /// <summary>바이트 수를 읽기 쉬운 크기로(1024 단위) — 예: 5GB, 1.5GB, 300MB.</summary>
        public static string Size(long bytes)
        {
            // Negative values mean an unknown size and are shown as text instead of a number.
            if (bytes < 0) return "모름";
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int u = 0;
            // Division stops at TB, so very large values stay in TB (2048TB). As an example,
            // 1,610,612,736 bytes divides three times to 1.5 at index 3.
            while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            // GB and TB keep one optional decimal (1.5GB, 5GB), while smaller units are rounded to
            // whole numbers (300MB).
            return v.ToString(u >= 3 ? "0.#" : "0", CultureInfo.InvariantCulture) + units[u];
        }

        // HealthJudge 의 여유 공간 기준과 같다 — 10% 미만이거나 10GB 미만
        private static bool IsShort(DriveSpace d)
        {
            // Unusable drive numbers never count as short, so they cannot raise a caution.
            if (d.TotalBytes <= 0 || d.FreeBytes < 0) return false;
            // Either limit alone is enough; the percentage is computed in double, so multiplying a
            // large byte count by 100 cannot overflow a long.
            return d.FreeBytes * 100.0 / d.TotalBytes < HealthJudge.FreePctLimit || d.FreeBytes < HealthJudge.FreeBytesLimit;
        }

        private static string ItemText(SpaceItem x)
        {
            // NeedsAdmin wins over an unknown (negative) size; " 이상" marks a partial count as a
            // lower bound.
            string size = x.NeedsAdmin ? "권한 필요" : x.Bytes < 0 ? "모름" : Size(x.Bytes) + (x.Partial ? " 이상" : "");
            // Adds the parent folder name when this item was counted inside another location.
            string where = string.IsNullOrEmpty(x.InsideOf) ? "" : " (" + x.InsideOf + " 안)";
            return x.Kind + where + " " + size + (x.Cleanable ? " (비울 수 있음)" : "");
        }
    }
}
