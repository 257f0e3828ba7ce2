/*
 * Reads installed hotfixes from WMI and labels each with its install date when one parses. It
 * keeps the five newest labels in ctx.Result.System.RecentUpdates. Dates arrive either as
 * hexadecimal file times or as date text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PCSolver.Core.Collect;

public sealed class UpdatesStep : ICollectStep
{
    public string Name => "최근 윈도우 업데이트";

    public void Run(ScanContext ctx)
    {
        var items = new List<KeyValuePair<DateTime?, string>>();
        foreach (var row in Wmi.Query(
            "SELECT HotFixID, InstalledOn FROM Win32_QuickFixEngineering", ctx.Cancel))
        {
            var id = Wmi.Str(row, "HotFixID");
            if (string.IsNullOrEmpty(id)) continue;
            var when = ParseInstalledOn(Wmi.Str(row, "InstalledOn"));
            var text = when.HasValue ? id + " (" + when.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ")" : id;
            items.Add(new KeyValuePair<DateTime?, string>(when, text));
        }
        // Undated entries sort as DateTime.MinValue, so they fill the five slots only after every
        // dated one; equal dates keep query order.
        ctx.Result.System.RecentUpdates = items
            .OrderByDescending(i => i.Key ?? DateTime.MinValue)
            .Take(5)
            .Select(i => i.Value)
            .ToList();
        Log.Write("점검 - " + Name, "읽음 (" + items.Count + "건 중 최근 " + ctx.Result.System.RecentUpdates.Count + "건)");
    }

    /// <summary>InstalledOn 은 버전에 따라 "2024-03-12" 꼴이나 0x1D3374E554E9000 꼴로 온다.</summary>
    internal static DateTime? ParseInstalledOn(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        // fileTime 은 범위를 벗어난 값이 올 수 있다 — 그때는 날짜 글로 다시 읽어 봄
        if (s.Length >= 12 && long.TryParse(s.Replace("0x", ""), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out var fileTime) && fileTime > 0)
        {
            try { return DateTime.FromFileTime(fileTime).Date; }
            catch (ArgumentOutOfRangeException) { /* 날짜 글로 다시 읽어 봄 */ }
        }
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d.Date;
        // Current culture is tried only after invariant culture fails, to catch locally formatted
        // dates.
        if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out d))
            return d.Date;
        return null;
    }
}
