/*
 * Reads four independent machine identifiers into the scan result's fingerprint: board UUID and
 * serial from WMI, the MachineGuid from the 64-bit registry view, the serial of the physical disk
 * holding the system drive, and the factory MACs of PCI adapters plus the one carrying the default
 * route. Each source runs inside the capture wrapper, which records it as found or failed and logs
 * failures, so one bad read does not stop the rest. Cancellation passes through, and the step
 * throws only when none of the four yields a value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using PCSolver.Core.Disk;
using Microsoft.Win32;

namespace PCSolver.Core.Collect
{
    /// <summary>
    /// PC 고유 번호(4-게이트) 재료를 읽는다: 메인보드 UUID·시리얼, 윈도우 번호(MachineGuid),
    /// 시스템 디스크 시리얼, 실제 랜카드(PCI) 제조 주소.
    /// </summary>
    public sealed class FingerprintStep : ICollectStep
    {
        public string Name { get { return "PC 고유 번호"; } }

        public void Run(ScanContext ctx)
        {
            var fp = ctx.Result.Fingerprint;
            var found = new List<string>();
            var failed = new List<string>();

            // 하나라도 못 읽어도 나머지는 읽는다.
            Action<string, Func<bool>> capture = (what, body) =>
            {
                // Checked before each source so that a cancelled scan stops between reads instead
                // of starting the next query.
                ctx.Cancel.ThrowIfCancellationRequested();
                // A source counts as found only when its body returns true; a cancellation
                // exception is rethrown only if this scan's token is really cancelled, otherwise
                // it is logged as a failure.
                try { if (body()) found.Add(what); }
                catch (OperationCanceledException) when (ctx.Cancel.IsCancellationRequested) { throw; }
                catch (Exception ex) { failed.Add(what); Log.Write("점검 - PC 고유 번호", what + " 읽기 실패: " + ex.GetType().Name + " " + ex.Message); }
            };

            capture("메인보드", delegate
            {
                string uuid = null, serial = null;
                // Only the first row of each query is used. The board source counts as found if
                // either cleaned value survives filtering.
                foreach (var r in Wmi.Query("SELECT UUID FROM Win32_ComputerSystemProduct", ctx.Cancel)) { uuid = FingerprintFilter.CleanUuid(Wmi.Str(r, "UUID")); break; }
                foreach (var r in Wmi.Query("SELECT SerialNumber FROM Win32_BaseBoard", ctx.Cancel)) { serial = FingerprintFilter.CleanSerial(Wmi.Str(r, "SerialNumber")); break; }
                fp.BoardUuid = uuid;
                fp.BoardSerial = serial;
                return uuid != null || serial != null;
            });

            capture("윈도우 번호", delegate { fp.MachineGuid = ReadMachineGuid(); return fp.MachineGuid != null; });
            capture("윈도우 디스크", delegate { fp.SystemDiskSerial = ReadSystemDiskSerial(); return fp.SystemDiskSerial != null; });
            capture("랜카드", delegate
            {
                List<string> macs; string active;
                ReadMacs(ctx.Cancel, out macs, out active);
                fp.Macs = macs; fp.ActiveMac = active;
                return macs != null && macs.Count > 0;
            });

            // For example, if only the Windows number and the disk serial are read, the log shows
            // 2/4 with those two labels; the adapter count appears whenever Macs was set, even to
            // an empty list.
            Log.Write("점검 - PC 고유 번호", "찾음 " + found.Count + "/4" + (found.Count > 0 ? " (" + string.Join(", ", found.ToArray()) + ")" : "")
                + (fp.Macs != null ? ", 랜카드 " + fp.Macs.Count + "개" : "")
                + (failed.Count > 0 ? ", 읽다 실패: " + string.Join(", ", failed.ToArray()) : ""));

            // 하나도 못 얻으면 점검 전체를 실패로 둔다.
            if (found.Count == 0)
                throw new InvalidOperationException("PC 고유 번호를 하나도 얻지 못함");
        }

        // --- 윈도우 번호: 레지스트리 HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid (읽기 전용, 64비트 뷰) ---
        private static string ReadMachineGuid()
        {
            // The 64-bit view is opened explicitly so that a 32-bit process does not get the
            // WOW64-redirected view; a missing key or a non-string value reaches the cleaner as
            // null.
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var sub = key.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
                return FingerprintFilter.CleanUuid(sub == null ? null : sub.GetValue("MachineGuid") as string);
        }

        // --- 시스템 디스크 시리얼: 윈도우가 깔린 글자의 물리 디스크를 찾아 그 물리 시리얼을 쓴다 ---
        private static string ReadSystemDiskSerial()
        {
            // The root of the system directory, e.g. C:\, is cut to C: and matched against each
            // disk's space-separated drive letters; the first matching disk supplies the serial.
            string sysDrive = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
            if (string.IsNullOrEmpty(sysDrive) || sysDrive.Length < 2) return null;
            string letter = sysDrive.Substring(0, 2).ToUpperInvariant();
            foreach (var d in Smart.Enumerate())
            {
                var letters = (d.Letters ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (letters.Any(l => string.Equals(l, letter, StringComparison.OrdinalIgnoreCase)))
                    return FingerprintFilter.CleanSerial(d.Serial);
            }
            return null;
        }

        // --- 실제 랜카드: MSFT_NetAdapter=PCI(HardwareInterface && PnP로 PCI\ 시작), 제조 주소=PermanentAddress ---
        // 인터넷에 붙은 랜카드(DefaultIPGateway 있고 지표 최소인 인터페이스) 것도 뽑는다.
        private static void ReadMacs(System.Threading.CancellationToken ct, out List<string> macs, out string activeMac)
        {
            macs = null; activeMac = null;
            List<Dictionary<string, object>> adapters;
            // If this query fails, macs stays null and the adapter source is reported as not found
            // rather than failed.
            try { adapters = Wmi.Query(@"root\StandardCimv2", "SELECT InterfaceIndex, HardwareInterface, PnPDeviceID, PermanentAddress FROM MSFT_NetAdapter", ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Log.Write("점검 - PC 고유 번호", "랜카드 제조 주소를 읽을 길이 없어 건너뜀: " + ex.GetType().Name); return; }

            var byIndex = new Dictionary<long, string>();
            var macList = new List<string>();
            foreach (var r in adapters)
            {
                ct.ThrowIfCancellationRequested();
                object hw;
                // Rows are skipped when HardwareInterface is missing, not a bool or false, or when
                // the PnP device ID does not start with PCI\.
                if (!r.TryGetValue("HardwareInterface", out hw) || !(hw is bool) || !(bool)hw) continue;
                string pnp = Wmi.Str(r, "PnPDeviceID");
                if (pnp == null || !pnp.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase)) continue;

                string mac = FingerprintFilter.CleanMac(Wmi.Str(r, "PermanentAddress"));
                if (mac == null) continue;
                // A MAC goes into the list only once, but byIndex maps every interface index to
                // its MAC so that the gateway pass can look up any of them.
                if (!macList.Contains(mac)) macList.Add(mac);
                byIndex[Wmi.Long(r, "InterfaceIndex")] = mac;
            }
            macList.Sort(StringComparer.Ordinal);
            macs = macList;

            // 인터넷에 붙은 랜카드 = IPEnabled && DefaultIPGateway 있고 IPConnectionMetric 최소
            try
            {
                long best = long.MaxValue;
                foreach (var c in Wmi.Query("SELECT InterfaceIndex, DefaultIPGateway, IPConnectionMetric FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE", ct))
                {
                    string mac;
                    if (!HasIPv4Gateway(c) || !byIndex.TryGetValue(Wmi.Long(c, "InterfaceIndex"), out mac)) continue;
                    // A missing metric becomes long.MaxValue - 1, so that interface still beats
                    // the starting best of long.MaxValue. For example, metrics 25 and missing pick
                    // the 25 one; with strict <, ties keep the first seen.
                    long metric = c.ContainsKey("IPConnectionMetric") && c["IPConnectionMetric"] != null ? Wmi.Long(c, "IPConnectionMetric") : long.MaxValue - 1;
                    if (metric < best) { best = metric; activeMac = mac; }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { activeMac = null; Log.Write("점검 - PC 고유 번호", "인터넷에 붙은 랜카드를 알아내지 못함: " + ex.GetType().Name); }
        }

        /// <summary>실제 IPv4 기본 게이트웨이가 있는지. 자리 표시(0.0.0.0)는 세지 않는다.</summary>
        private static bool HasIPv4Gateway(Dictionary<string, object> config)
        {
            object raw;
            string[] addrs = config.TryGetValue("DefaultIPGateway", out raw) ? raw as string[] : null;
            if (addrs == null) return false;
            foreach (string a in addrs)
            {
                IPAddress ip;
                if (IPAddress.TryParse(a, out ip) && ip.AddressFamily == AddressFamily.InterNetwork && !ip.Equals(IPAddress.Any))
                    return true;
            }
            return false;
        }
    }
}
