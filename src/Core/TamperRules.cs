/*
 * Holds the fixed lists and address tests behind the tamper findings: which DNS servers are known,
 * which domains are watched and in which group, which browser policy names matter, and how
 * private, loopback and blocking addresses are told apart. The address and host tests take raw
 * text and trim or parse it themselves. They return false or null for null input, so callers can
 * pass settings exactly as read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace PCSolver.Core
{
    // 손댄 흔적으로 보이는 것들을 짚어내는 판단.
    public static class TamperRules
    {
        public const string StartupUrlsKey = @"RestoreOnStartupURLs";
        public const string InternetSettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        public const string TcpipInterfacesKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";

        /// <summary>
        /// Compared as exact text, so only addresses written in this exact form match; JudgeDns
        /// trims before the lookup.
        /// </summary>
        public static readonly HashSet<string> KnownDns = new HashSet<string>(StringComparer.Ordinal)
        {
            "8.8.8.8", "8.8.4.4", "1.1.1.1", "1.0.0.1", "9.9.9.9", "149.112.112.112",
            "208.67.222.222", "208.67.220.220", "168.126.63.1", "168.126.63.2",
            "210.220.163.82", "219.250.36.130", "164.124.101.2", "203.248.252.2"
        };

        /// <summary>
        /// Maps each watched domain to its group label. Lookups ignore case, and JudgeHosts picks a
        /// different title when a blocked name is in the security and update group.
        /// </summary>
        public static readonly Dictionary<string, string> WatchedDomains = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "naver.com", "포털" }, { "daum.net", "포털" }, { "kakao.com", "포털" }, { "nate.com", "포털" },
            { "zum.com", "포털" }, { "google.com", "포털" }, { "google.co.kr", "포털" }, { "bing.com", "포털" },
            { "youtube.com", "포털" },
            { "kbstar.com", "은행" }, { "shinhan.com", "은행" }, { "wooribank.com", "은행" }, { "ibk.co.kr", "은행" },
            { "hanabank.com", "은행" }, { "kebhana.com", "은행" }, { "nonghyup.com", "은행" }, { "kakaobank.com", "은행" },
            { "tossbank.com", "은행" }, { "epostbank.go.kr", "은행" }, { "busanbank.co.kr", "은행" }, { "kfcc.co.kr", "은행" },
            { "gov.kr", "공공" }, { "hometax.go.kr", "공공" },
            { "microsoft.com", "보안·업데이트" }, { "windowsupdate.com", "보안·업데이트" }, { "windows.com", "보안·업데이트" },
            { "live.com", "보안·업데이트" }, { "ahnlab.com", "보안·업데이트" }, { "estsecurity.com", "보안·업데이트" },
            { "alyac.com", "보안·업데이트" }, { "avast.com", "보안·업데이트" }, { "kaspersky.com", "보안·업데이트" },
            { "eset.com", "보안·업데이트" }, { "mcafee.com", "보안·업데이트" }, { "norton.com", "보안·업데이트" },
            { "malwarebytes.com", "보안·업데이트" }
        };

        public static readonly string[] PolicyStrings =
        {
            "HomepageLocation", "NewTabPageLocation", "DefaultSearchProviderSearchURL", "DefaultSearchProviderSuggestURL",
            "DefaultSearchProviderName", "DefaultSearchProviderKeyword", "ProxyMode", "ProxyServer", "ProxyPacUrl"
        };

        public static readonly string[] PolicyDwords =
        {
            "HomepageIsNewTabPage", "RestoreOnStartup", "DefaultSearchProviderEnabled", "ShowHomeButton"
        };

        /// <summary>
        /// The policy names that make JudgePolicies report a browser; all of them also appear in
        /// PolicyStrings.
        /// </summary>
        public static readonly string[] PolicyTriggers =
        {
            "HomepageLocation", "NewTabPageLocation", "DefaultSearchProviderSearchURL", "ProxyServer", "ProxyPacUrl"
        };

        public static readonly string[] Browsers = { "크롬", "엣지", "웨일" };

        public static string PolicyRoot(string browser)
        {
            return ExtBlockFixer.PolicyRoot(browser);
        }

        /// <summary>
        /// True only for IPv4 addresses in 10.x, 172.16–172.31, 192.168 or link-local 169.254; IPv6
        /// and unparsable text give false.
        /// </summary>
        public static bool IsPrivate(string ip)
        {
            IPAddress addr;
            if (!IPAddress.TryParse(ip ?? "", out addr) || addr.AddressFamily != AddressFamily.InterNetwork) return false;
            var b = addr.GetAddressBytes();
            return b[0] == 10
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254);
        }

        public static bool IsLocalDns(string ip)
        {
            if (IsPrivate(ip)) return true;
            IPAddress addr;
            if (!IPAddress.TryParse(ip ?? "", out addr) || addr.AddressFamily != AddressFamily.InterNetwork) return false;
            var b = addr.GetAddressBytes();
            return b[0] == 127 || (b[0] == 100 && b[1] >= 64 && b[1] <= 127);
        }

        public static bool IsImportantBlock(string host)
        {
            var domain = WatchedOf(host);
            if (domain == null) return false;
            var h = host.Trim().TrimEnd('.').ToLowerInvariant();
            return h == domain || h == "www." + domain || h.Contains("update");
        }

        public static bool IsIPv4(string ip)
        {
            if (ip == null) return false;
            IPAddress addr;
            // The dot count rejects short forms such as "127.1", which IPAddress.TryParse would
            // otherwise accept.
            return ip.Count(c => c == '.') == 3
                && IPAddress.TryParse(ip, out addr)
                && addr.AddressFamily == AddressFamily.InterNetwork;
        }

        public static bool IsBlockAddress(string ip)
        {
            if (ip == null) return false;
            var a = ip.Trim();
            // The any-address and IPv6 loopback forms listed here count as blocks. Of the 127
            // range, only full dotted IPv4 text counts.
            if (a == "0.0.0.0" || a == "::1" || a == "::" || a == "0:0:0:0:0:0:0:1") return true;
            return a.StartsWith("127.", StringComparison.Ordinal) && IsIPv4(a);
        }

        public static string WatchedOf(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return null;
            var h = host.Trim().TrimEnd('.').ToLowerInvariant();
            // Returns the first matching key in dictionary order. A host matches a domain exactly
            // or as a subdomain after a dot; a host that merely ends with the domain's text does
            // not match.
            foreach (var domain in WatchedDomains.Keys)
            {
                if (h == domain || h.EndsWith("." + domain, StringComparison.Ordinal)) return domain;
            }
            return null;
        }

        /// <summary>
        /// Decides whether a proxy server string or auto-config URL points inside a local network.
        /// A private IPv4 address or a host name without a dot counts; localhost and 127.x do not.
        /// </summary>
        public static bool LooksInternal(string addr)
        {
            if (string.IsNullOrWhiteSpace(addr)) return false;
            var a = addr.Trim();
            var scheme = a.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) a = a.Substring(scheme + 3);
            // The host part is cut before '=' is looked for, so a query such as "?x=1" is not
            // taken for a "scheme=host" proxy entry.
            a = a.Split(';', '/', ' ', '?')[0];
            var eq = a.IndexOf('=');
            if (eq >= 0) a = a.Substring(eq + 1);
            var colon = a.LastIndexOf(':');
            if (colon > 0) a = a.Substring(0, colon);
            if (a.Length == 0) return false;
            if (a.Equals("localhost", StringComparison.OrdinalIgnoreCase) || a.StartsWith("127.", StringComparison.Ordinal)) return false;
            return IsPrivate(a) || a.IndexOf('.') < 0;
        }
    }
}
