/*
 * Turns the tamper inputs into findings about settings that redirect or lock the user's browsing:
 * manually set DNS servers, hosts lines touching watched sites, proxy settings and browser
 * policies. Judge runs the four checks in a fixed order into one list, and each check skips its
 * part when that input is null, so a missing reading yields no finding rather than an error. Every
 * finding is in the Adware category and records its key values in Data.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PCSolver.Core
{
    public static class TamperJudge
    {
        /// <summary>
        /// Appended to the detail of every DNS, proxy and policy finding; the hosts finding does
        /// not use it.
        /// </summary>
        public const string CompanyNote = "회사 · 학교 PC 면 전산 담당이 일부러 정한 것일 수 있습니다";

        public static List<Finding> Judge(TamperInputs t)
        {
            var list = new List<Finding>();
            if (t == null) return list;
            JudgeDns(t.Adapters, list);
            JudgeHosts(t.Hosts, list);
            JudgeProxy(t.Proxy, list);
            JudgePolicies(t.Policies, list);
            return list;
        }

        static void JudgeDns(List<AdapterDns> adapters, List<Finding> list)
        {
            if (adapters == null) return;
            // Adapters without an Id are skipped, because the Id forms both the finding's Id and
            // Data["adapter"].
            foreach (var adapter in adapters.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Id)))
            {
                var servers = (adapter.StaticServers ?? new List<string>())
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(s => s.Trim())
                    .ToList();
                // A server counts as unknown unless it is in the exact-text KnownDns set or is a
                // private, loopback or 100.64–100.127 address; one unknown server is enough to
                // report the adapter.
                var unknown = servers.Where(s => !TamperRules.KnownDns.Contains(s) && !TamperRules.IsLocalDns(s)).ToList();
                if (unknown.Count == 0) continue;

                var name = string.IsNullOrWhiteSpace(adapter.Name) ? "이름 없는 랜카드" : adapter.Name.Trim();
                var f = new Finding
                {
                    Id = "dns:" + adapter.Id.Trim(),
                    Category = Category.Adware,
                    Severity = Severity.Caution,
                    Title = "인터넷 주소 찾는 곳(DNS)이 알 수 없는 곳으로 정해져 있음: " + name,
                    Detail = "「" + name + "」 의 DNS 가 " + string.Join(", ", servers) +
                             " 로 직접 정해져 있습니다. 광고 프로그램이 접속을 가로채려고 바꾸는 곳입니다 - " + CompanyNote + "."
                };
                f.Data["adapter"] = adapter.Id.Trim();
                f.Data["name"] = name;
                // All trimmed servers go into Data, known ones included, joined with commas and no
                // spaces.
                f.Data["servers"] = string.Join(",", servers);
                // Only an adapter with Dhcp set gets the dns-reset fix. Otherwise FixKind stays
                // null and the detail asks the user to check the settings by hand.
                if (adapter.Dhcp)
                {
                    f.FixKind = "dns-reset";
                    f.FixLabel = "자동으로 되돌리기";
                }
                else
                {
                    f.Detail += " IP 주소까지 직접 정해 쓰는 PC 라 자동으로 바꾸지 않습니다 - 랜카드 설정에서 확인해 주세요.";
                }
                list.Add(f);
            }
        }

        /// <summary>
        /// Gathers the hosts lines that send a watched name elsewhere or block an important watched
        /// name, and reports them all as one finding.
        /// </summary>
        static void JudgeHosts(byte[] hosts, List<Finding> list)
        {
            if (hosts == null) return;
            var redirected = new List<string>();
            var blocked = new List<string>();
            var lines = new List<string>();
            var blocksSecurity = false;

            foreach (var e in HostsFile.Parse(hosts))
            {
                // A line whose address is a block address is judged by IsImportantBlock. Any other
                // address counts as soon as a name falls under a watched domain, so even a private
                // address given for a watched site is reported as a redirect.
                var blocks = TamperRules.IsBlockAddress(e.Address);
                var hit = e.Names.Where(n => blocks ? TamperRules.IsImportantBlock(n) : TamperRules.WatchedOf(n) != null).ToList();
                if (hit.Count == 0) continue;
                // Each matching entry contributes its raw line once, however many of its names
                // hit.
                lines.Add(e.Line);
                if (blocks)
                {
                    blocked.AddRange(hit);
                    // Names here passed IsImportantBlock, so WatchedOf returns a key and the
                    // dictionary lookup finds it.
                    if (hit.Any(n => TamperRules.WatchedDomains[TamperRules.WatchedOf(n)] == "보안·업데이트")) blocksSecurity = true;
                }
                else
                {
                    redirected.AddRange(hit.Select(n => n + " → " + e.Address));
                }
            }
            if (lines.Count == 0) return;

            var parts = new List<string>();
            if (redirected.Count > 0) parts.Add("다른 주소로 보냄: " + Shorten(redirected));
            if (blocked.Count > 0) parts.Add("접속을 막음: " + Shorten(blocked));

            // Any redirect makes the finding Danger. Blocks alone make it Caution, and the title
            // names security sites when at least one blocked name is in that group.
            var f = new Finding
            {
                Id = "hosts",
                Category = Category.Adware,
                Severity = redirected.Count > 0 ? Severity.Danger : Severity.Caution,
                Title = redirected.Count > 0
                    ? "hosts 파일이 포털 · 은행 · 보안 사이트를 다른 주소로 보냄 — 가짜 사이트로 갈 수 있음"
                    : blocksSecurity
                        ? "hosts 파일이 보안 · 업데이트 사이트 접속을 막아 둠"
                        : "hosts 파일이 포털 · 은행 사이트 접속을 막아 둠",
                Detail = string.Join(" / ", parts) +
                         ". 윈도우가 주소를 찾기 전에 먼저 보는 파일(hosts)에 적혀 있습니다. 고치면 그 " +
                         lines.Count + "줄만 꺼 두고(주석) 나머지 줄은 그대로 둡니다.",
                FixKind = "hosts-clean",
                FixLabel = "그 줄만 끄기"
            };
            // The matching lines are joined with newlines, in file order.
            f.Data["lines"] = string.Join("\n", lines);
            list.Add(f);
        }

        /// <summary>
        /// Drops case-insensitive duplicates and shows at most four. For example, six distinct
        /// names print the first four plus " 외 2개".
        /// </summary>
        static string Shorten(List<string> items)
        {
            var distinct = items.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            return string.Join(", ", distinct.Take(4)) + (distinct.Count > 4 ? " 외 " + (distinct.Count - 4) + "개" : "");
        }

        static void JudgeProxy(ProxySetting p, List<Finding> list)
        {
            if (p == null) return;
            // The server counts only when the proxy is enabled, but an auto-config URL counts on
            // its own; with neither, no finding is made.
            var hasServer = p.Enabled && !string.IsNullOrWhiteSpace(p.Server);
            var hasPac = !string.IsNullOrWhiteSpace(p.AutoConfigUrl);
            if (!hasServer && !hasPac) return;

            var parts = new List<string>();
            if (hasServer) parts.Add("프록시 서버 " + p.Server.Trim());
            if (hasPac) parts.Add("자동 구성 주소 " + p.AutoConfigUrl.Trim());

            // The company wording is used only when every part present looks internal; one
            // outside-looking part selects the interception wording.
            var internalOnly = (!hasServer || TamperRules.LooksInternal(p.Server)) &&
                               (!hasPac || TamperRules.LooksInternal(p.AutoConfigUrl));
            var f = new Finding
            {
                Id = "proxy",
                Category = Category.Adware,
                Severity = Severity.Caution,
                Title = "인터넷이 프록시를 거치게 정해져 있음",
                Detail = string.Join(" · ", parts) + " 로 정해져 있습니다. " +
                         (internalOnly
                             ? "회사 안 서버 주소로 보입니다 - " + CompanyNote + "."
                             : "광고 프로그램이 접속을 가로채려고 바꾸는 곳입니다 - " + CompanyNote + "."),
                FixKind = "proxy-off",
                FixLabel = "프록시 끄기"
            };
            // "enabled" records whether the server part was counted, not the raw Enabled switch.
            // The server is blanked when it was not counted.
            f.Data["enabled"] = hasServer ? "true" : "false";
            f.Data["server"] = hasServer ? p.Server.Trim() : "";
            f.Data["pac"] = hasPac ? p.AutoConfigUrl.Trim() : "";
            list.Add(f);
        }

        static void JudgePolicies(List<BrowserPolicy> policies, List<Finding> list)
        {
            if (policies == null) return;
            // A policy is judged only when its browser maps to a policy root and its hive passes
            // FixHelp.IsHive.
            foreach (var policy in policies.Where(x => x != null && TamperRules.PolicyRoot(x.Browser) != null && FixHelp.IsHive(x.Hive)))
            {
                var parts = new List<string>();
                // Only trigger names count, so other values alone, such as a search provider name,
                // never produce a finding.
                foreach (var name in TamperRules.PolicyTriggers)
                {
                    string value;
                    if (policy.Values != null && policy.Values.TryGetValue(name, out value) && !string.IsNullOrWhiteSpace(value))
                        parts.Add(PolicyText(name) + " " + value.Trim());
                }

                var startup = (policy.StartupUrls ?? new List<string>())
                    .Where(u => !string.IsNullOrWhiteSpace(u))
                    .Select(u => u.Trim())
                    .ToList();
                // At most three start pages are listed. For example, five give the first three
                // plus " 외 2개".
                if (startup.Count > 0)
                    parts.Add("시작 페이지 " + string.Join(", ", startup.Take(3)) +
                              (startup.Count > 3 ? " 외 " + (startup.Count - 3) + "개" : ""));

                if (parts.Count == 0) continue;

                // Upper-cased, so "hklm" and "HKLM" give the same Id, Data and all-users wording.
                var hive = policy.Hive.ToUpperInvariant();
                // One finding per browser and hive, so the same browser can be reported twice.
                var f = new Finding
                {
                    Id = "policy:" + policy.Browser + ":" + hive,
                    Category = Category.Adware,
                    Severity = Severity.Caution,
                    Title = policy.Browser + " 설정이 정책으로 묶여 있음 (「조직에서 관리」) — 사용자가 못 바꿈",
                    Detail = string.Join(" · ", parts) + ". " +
                             (hive == "HKLM" ? "이 PC 의 모든 사용자" : "지금 사용자") +
                             "에게 걸린 정책입니다 - 광고 프로그램이 시작 화면 · 검색을 못 바꾸게 묶는 방법입니다. " + CompanyNote + ".",
                    FixKind = "policy-remove",
                    FixLabel = "정책 풀기"
                };
                f.Data["browser"] = policy.Browser;
                f.Data["hive"] = hive;
                list.Add(f);
            }
        }

        /// <summary>
        /// Readable labels for the trigger names; any other name is shown as is.
        /// </summary>
        static string PolicyText(string name)
        {
            switch (name)
            {
                case "HomepageLocation": return "홈 주소";
                case "NewTabPageLocation": return "새 탭 주소";
                case "DefaultSearchProviderSearchURL": return "검색 주소";
                case "ProxyServer": return "프록시";
                case "ProxyPacUrl": return "프록시 자동 구성";
                default: return name;
            }
        }
    }
}
