/*
 * For each browser in TamperRules.Browsers, reads its policy key under both HKLM and HKCU. It
 * gathers the listed text and number values plus string entries under RestoreOnStartupURLs into
 * one BrowserPolicy per browser and hive. Only pairs with something found are kept, and the list
 * replaces ctx.Tamper.Policies. Reads go through RegRead, so a value that exists but cannot be
 * read throws instead of being skipped.
 */
using System.Collections.Generic;
namespace PCSolver.Core.Collect;
public sealed class BrowserPolicyStep : ICollectStep
{
    public string Name => "브라우저 정책";
    public void Run(ScanContext ctx)
    {
        var ops = new Win.WinOps();
        var found = new List<BrowserPolicy>();
        foreach (var browser in TamperRules.Browsers)
        {
            var root = TamperRules.PolicyRoot(browser);
            foreach (var hive in new[] { "HKLM", "HKCU" })
            {
                var pol = new BrowserPolicy { Browser = browser, Hive = hive };
                foreach (var name in TamperRules.PolicyStrings)
                {
                    var v = RegRead.Text(ops, hive, root, name);
                    if (v != null) pol.Values[name] = v;
                }
                foreach (var name in TamperRules.PolicyDwords)
                {
                    var v = RegRead.Number(ops, hive, root, name);
                    // Numbers are stored as decimal text so both kinds share one Values
                    // dictionary; a name appearing in both lists keeps the number.
                    if (v != null) pol.Values[name] = v.Value.ToString();
                }
                var startupKey = root + @"\RestoreOnStartupURLs";
                foreach (var name in ops.GetRegistryValueNames(hive, startupKey, false))
                {
                    var kind = ops.GetRegistryKind(hive, startupKey, name, false);
                    // Entries of other kinds under the startup list are skipped silently.
                    if (kind is RegKind.String or RegKind.ExpandString)
                    {
                        // A string entry that reads back as null aborts the whole step.
                        var url = ops.GetRegistryString(hive, startupKey, name, false) ?? throw new System.InvalidOperationException("시작 주소 목록을 읽지 못함");
                        if (!string.IsNullOrWhiteSpace(url)) pol.StartupUrls.Add(url);
                    }
                }
                // A browser and hive with no values and no startup URLs is left out, so the count
                // logged below counts only places where a policy exists.
                if (pol.Values.Count > 0 || pol.StartupUrls.Count > 0) found.Add(pol);
            }
        }
        ctx.Tamper.Policies = found;
        Log.Write("점검 - " + Name, "시작 페이지 · 검색 · 프록시 정책이 있는 곳 " + found.Count + "곳");
    }
}
