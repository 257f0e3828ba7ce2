/*
 * Queries WMI for local fixed disks (DriveType 3) and keeps each one that reports an ID, size and
 * free space. It sorts them by drive letter ignoring case and stores the result for both the
 * system report and the health data.
 */
using System.Collections.Generic;
using System.Linq;

namespace PCSolver.Core.Collect;

public sealed class DriveSpaceStep : ICollectStep
{
    public string Name => "드라이브 여유 공간";

    public void Run(ScanContext ctx)
    {
        var found = new List<DriveSpace>();
        foreach (var row in Wmi.Query(
            "SELECT DeviceID, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 3",
            ctx.Cancel))
        {
            var letter = Wmi.Str(row, "DeviceID");
            // A row lacking Size or FreeSpace, or holding null there, is logged and dropped rather
            // than recorded with zero sizes.
            if (string.IsNullOrEmpty(letter) || row.TryGetValue("Size", out var total) == false
                || total == null || row.TryGetValue("FreeSpace", out var free) == false || free == null)
            {
                Log.Write("점검 - " + Name, (letter ?? "?") + " 는 크기나 남은 공간을 알려 주지 않아 뺌");
                continue;
            }
            found.Add(new DriveSpace
            {
                Letter = letter,
                TotalBytes = Wmi.Long(row, "Size"),
                FreeBytes = Wmi.Long(row, "FreeSpace"),
            });
        }
        found = found.OrderBy(d => d.Letter, System.StringComparer.OrdinalIgnoreCase).ToList();
        ctx.Result.System.Drives = found;
        // A separate list, so adding or removing drives in one list does not change the other.
        ctx.Health.Drives = new List<DriveSpace>(found);
        Log.Write("점검 - " + Name, "읽음 (" + found.Count + "개)");
    }
}
