/*
 * Turns scan findings into an ordered fix plan, giving each a label, a reversibility flag and an
 * optional Korean caution. Build drops null or kind-less findings, then drops port repairs for any
 * printer whose copy is also being deleted. It sorts the rest by Rank, so quick reversible setting
 * changes run first and uninstall and the Defender scan run last.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PCSolver.Core;

public static class FixPlan
{
    public const string UninstallWarning = "지운 프로그램은 되돌릴 수 없습니다. 업체 지우기 프로그램이 PC 를 다시 시작할 수 있습니다";

    public const string DefenderWarning = "검사에 최대 30분 걸리고 도중에 멈출 수 없습니다";

    public const string DnsWarning = "인터넷이 잠깐 끊겼다 이어질 수 있습니다";

    public const string CompanySettingWarning = "회사 PC 면 전산 담당이 정한 설정일 수 있습니다";

    public const string LiveCopyWarning = "지금 인쇄되는 쪽입니다 — 원본 다시 연결과 함께 고르세요";

    public const string DefaultPrinterWarning = "기본 프린터입니다";

    public const string SharedPrinterWarning = "공유 중입니다 — 되돌려도 공유 이름은 돌아오지 않습니다";

    public static List<PlannedFix> Build(IEnumerable<Finding>? findings)
    {
        var plan = new List<PlannedFix>();
        // A null input yields an empty plan, never null.
        if (findings is null) return plan;

        var items = findings.Where(x => x is not null && !string.IsNullOrWhiteSpace(x.FixKind)).ToList();

        // A printer the user chose to remove wins over repairing its port — there
        // is nothing to repair once its only copy is gone (port finding 연동)
        var deleting = new HashSet<string>(items.Where(x => x.FixKind == "printer-copy-delete")
            .Select(x => PrinterOf(x)).Where(n => n.Length > 0), StringComparer.OrdinalIgnoreCase);
        // Blank printer names were filtered out of the set, so a port finding without a printer
        // name is never dropped here.
        if (deleting.Count > 0)
            items = items.Where(x => x.FixKind != "printer-port" || !deleting.Contains(PrinterOf(x))).ToList();

        // OrderBy is stable, so findings of equal rank keep their input order; an unknown kind
        // ranks 6 and runs last.
        foreach (var f in items.OrderBy(x => Rank(x.FixKind)))
            plan.Add(new PlannedFix
            {
                Finding = f,
                Label = string.IsNullOrWhiteSpace(f.FixLabel) ? f.Title : f.FixLabel!,
                Reversible = IsReversible(f.FixKind),
                Warning = WarningFor(f)
            });

        return plan;
    }

    /// <summary>
    /// Any kind not listed here gets no caution (null).
    /// </summary>
    private static string? WarningFor(Finding f) => f.FixKind switch
    {
        "uninstall" => UninstallWarning,
        "defender-scan" => DefenderWarning,
        "dns-reset" => DnsWarning,
        "proxy-off" or "policy-remove" => CompanySettingWarning,
        "printer-copy-delete" => PrinterRemovalWarning(f),
        _ => null
    };

    /// <summary>Joins the removal cautions a finding carries — a printer both
    /// live and default can be in both lists, and then both apply.</summary>
    private static string? PrinterRemovalWarning(Finding f)
    {
        var cautions = new List<string>();
        if (IsTrue(f, "liveCopy")) cautions.Add(LiveCopyWarning);
        if (IsTrue(f, "isDefault")) cautions.Add(DefaultPrinterWarning);
        if (IsTrue(f, "isShared")) cautions.Add(SharedPrinterWarning);
        // For example, a copy that is live and default but not shared yields LiveCopyWarning and
        // DefaultPrinterWarning joined by " / "; a copy with no flags yields null.
        return cautions.Count == 0 ? null : string.Join(" / ", cautions);
    }

    /// <summary>
    /// Null Data, a missing key or a null value count as false; " True " counts as true because the
    /// value is trimmed and compared case-insensitively.
    /// </summary>
    private static bool IsTrue(Finding f, string key)
        => f.Data is not null && f.Data.TryGetValue(key, out var v)
            && string.Equals((v ?? "").Trim(), "true", StringComparison.OrdinalIgnoreCase);

    private static string PrinterOf(Finding f)
        => f.Data is not null && f.Data.TryGetValue("printer", out var n) && n is not null ? n.Trim() : "";

    /// <summary>
    /// FixRunner saves an undo record only when this is true, so uninstall, spool-clear and
    /// defender-scan never get one.
    /// </summary>
    public static bool IsReversible(string? fixKind) => fixKind is "run-entry-off" or "policy-remove"
        or "task-off" or "ext-block" or "dns-reset" or "proxy-off" or "printer-port"
        or "printer-copy-delete" or "hosts-clean";

    private static int Rank(string? fixKind) => fixKind switch
    {
        "run-entry-off" or "policy-remove" or "task-off" or "ext-block" or "dns-reset" or "proxy-off" or "hosts-clean" => 0,
        "printer-copy-delete" => 1,
        "printer-port" => 2,
        "spool-clear" => 3,
        "uninstall" => 4,
        "defender-scan" => 5,
        _ => 6
    };
}
