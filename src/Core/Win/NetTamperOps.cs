/*
 * Reads and rewrites two Windows network settings: the hosts file and each adapter's static DNS
 * servers. The hosts file is handled as raw bytes and rewritten only while its current bytes still
 * match what the caller expects, then read back to confirm. Adapters are listed through WMI, with
 * each static DNS list read from the adapter's Tcpip interface registry key. SetDns applies a new
 * IPv4 list, or clears it, through the WMI SetDNSServerSearchOrder method. Failures come back as
 * null or false rather than exceptions.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace PCSolver.Core.Win
{
    internal static class NetTamperOps
    {
        /// <summary>
        /// Accepts only a braced GUID. \z anchors at the true end, so a trailing newline fails. Ids
        /// that pass are put into registry paths and a WQL string.
        /// </summary>
        private static readonly Regex GuidShape = new Regex(@"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}\z", RegexOptions.Compiled);
        private static readonly TimeSpan WmiTimeout = TimeSpan.FromSeconds(20);

        public static string HostsPath()
        {
            return Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");
        }

        public static int? GetDword(RegistryKey root, string keyPath, string name)
        {
            try
            {
                using (var k = root.OpenSubKey(keyPath, false))
                {
                    // A missing key or a missing value gives null. Value names are matched
                    // case-insensitively first, so GetValueKind is never asked about an absent
                    // name.
                    if (k == null || !k.GetValueNames().Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))) return null;
                    // Only a REG_DWORD is accepted, and any other kind gives null.
                    if (k.GetValueKind(name) != RegistryValueKind.DWord) return null;
                    object v = k.GetValue(name);
                    return v is int ? (int?)v : null;
                }
            }
            catch (Exception) { return null; }
        }

        public static byte[] ReadHosts()
        {
            try
            {
                string p = HostsPath();
                // A missing file gives an empty array while a read failure gives null, so callers
                // can tell "empty" from "unreadable".
                return File.Exists(p) ? File.ReadAllBytes(p) : new byte[0];
            }
            catch (Exception) { return null; }
        }

        /// <summary>reparse(심볼릭 링크·정션) 판정은 WinOps.HasReparsePoint 가 한다</summary>
        public static bool WriteHosts(WinOps ops, byte[] expectedCurrent, byte[] content)
        {
            // A null expectedCurrent means the earlier read failed, so nothing is written.
            if (expectedCurrent == null || content == null) return false;
            try
            {
                string p = HostsPath();
                if (ops.HasReparsePoint(p)) return false;
                byte[] cur = File.Exists(p) ? File.ReadAllBytes(p) : new byte[0];
                // If the file changed since the caller read it, nothing is written. Two empty
                // contents are explicitly treated as a match.
                if (!FixHelp.SameBytes(cur, expectedCurrent))
                {
                    // 0바이트와 0바이트는 같은 내용으로 본다 — 파일을 못 읽은 null 과는 구별
                    if (!(cur.Length == 0 && expectedCurrent.Length == 0)) return false;
                }
                bool existed = File.Exists(p);
                // A read-only attribute is cleared for the write, and the original attributes are
                // put back in finally even if the write throws.
                FileAttributes attr = existed ? File.GetAttributes(p) : FileAttributes.Normal;
                bool ro = (attr & FileAttributes.ReadOnly) != 0;
                if (ro) File.SetAttributes(p, attr & ~FileAttributes.ReadOnly);
                try
                {
                    // Open followed by SetLength(0) truncates in place. CreateNew fails if the
                    // file appeared in the meantime. FileShare.Read lets other readers keep
                    // reading.
                    using (var fs = new FileStream(p, existed ? FileMode.Open : FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                    {
                        fs.SetLength(0);
                        fs.Write(content, 0, content.Length);
                    }
                }
                finally
                {
                    if (ro) { try { File.SetAttributes(p, attr); } catch (Exception) { } }
                }
                // The read-back confirms the bytes. Empty content is also accepted when the file
                // length is zero.
                byte[] after = File.ReadAllBytes(p);
                return FixHelp.SameBytes(after, content) || (content.Length == 0 && new FileInfo(p).Length == 0);
            }
            catch (Exception) { return false; }
        }

        public static List<AdapterDns> ListAdapters()
        {
            try
            {
                var list = new List<AdapterDns>();
                var opts = new EnumerationOptions { Timeout = WmiTimeout, ReturnImmediately = false };
                var scope = new ManagementScope(@"\\.\root\cimv2");
                // Only IP-enabled adapters are listed, and only three properties are fetched.
                using (var q = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT SettingID, Description, DHCPEnabled FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE"), opts))
                using (var rs = q.Get())
                {
                    foreach (ManagementObject o in rs)
                    {
                        using (o)
                        {
                            string id = o["SettingID"] as string;
                            // An id that is not GUID-shaped is skipped, not treated as failure,
                            // since it would be joined into a registry path.
                            if (id == null || !GuidShape.IsMatch(id)) continue;
                            var servers = StaticDns(id);
                            if (servers == null) return null; // 레지스트리를 못 읽은 어댑터가 있으면 전체를 포기
                            // Dhcp is false when the property is missing or not a bool.
                            list.Add(new AdapterDns { Id = id, Name = o["Description"] as string, Dhcp = o["DHCPEnabled"] is bool && (bool)o["DHCPEnabled"], StaticServers = servers });
                        }
                    }
                }
                return list;
            }
            catch (Exception) { return null; }
        }

        private static List<string> StaticDns(string id)
        {
            try
            {
                // The 64-bit view is chosen explicitly on a 64-bit OS whatever the process
                // bitness.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
                using (var k = baseKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + id, false))
                {
                    string ns = k == null ? null : k.GetValue("NameServer") as string;
                    return (ns ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                }
            }
            catch (Exception) { return null; }
        }

        public static bool SetDns(string adapterId, IList<string> servers)
        {
            if (adapterId == null || !GuidShape.IsMatch(adapterId)) return false;
            // Blank entries are dropped and the rest trimmed. A single non-IPv4 entry rejects the
            // whole call, while an empty list is allowed and clears the static list.
            var cleaned = (servers ?? new string[0]).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToArray();
            if (cleaned.Any(s => !TamperRules.IsIPv4(s))) return false;
            try
            {
                var opts = new EnumerationOptions { Timeout = WmiTimeout, ReturnImmediately = false };
                var scope = new ManagementScope(@"\\.\root\cimv2");
                // After the GuidShape check the id holds only hex digits, hyphens and braces, so
                // it cannot end the quoted WQL literal.
                using (var q = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE SettingID = '" + adapterId + "'"), opts))
                using (var rs = q.Get())
                {
                    foreach (ManagementObject o in rs)
                    {
                        using (o)
                        using (var p = o.GetMethodParameters("SetDNSServerSearchOrder"))
                        {
                            p["DNSServerSearchOrder"] = cleaned.Length == 0 ? null : cleaned; // 빈 배열 대신 null = 자동(DHCP)
                            using (var res = o.InvokeMethod("SetDNSServerSearchOrder", p, null))
                            {
                                // A missing result maps to uint.MaxValue and so counts as failure.
                                // WMI uses 0 for success and 1 for success needing a reboot, and
                                // both count as success here.
                                uint rv = res == null || res["ReturnValue"] == null ? uint.MaxValue : Convert.ToUInt32(res["ReturnValue"]);
                                return rv == 0 || rv == 1;
                            }
                        }
                    }
                }
                // No adapter matched the id.
                return false;
            }
            catch (Exception) { return false; }
        }
    }
}
