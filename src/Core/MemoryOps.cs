/*
 * Keeps a simulated PC in public collections (registry values, scheduled tasks, printers,
 * services, a spool count, hosts bytes and adapter DNS) and answers each ISystemOps call by
 * reading or changing them. Registry calls build one composite key with RegKey and keep each key
 * in only one of the three kind dictionaries, which Remove enforces before every write. For the
 * methods that check it, a name passed to Fail makes that call return its failure value before any
 * state is read or changed. Byte arrays and the adapter list handed out are copies, so callers
 * cannot change stored state through them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PCSolver.Core
{
    /// <summary>
    /// 메모리 속 가짜 PC — 자가 점검과 시험이 실제 시스템 대신 고치기 · 되돌리기를 돌려 보는 곳.
    /// 레지스트리 값은 RegKey(하이브, 키, 이름, 32비트) 를 열쇠로 종류마다 한 사전에 든다
    /// (문자열은 Registry, 그중 REG_EXPAND_SZ 는 ExpandStrings 에도). Fail(메서드 이름) 을 걸면
    /// 그 연산은 실패 값(false · null · -1 · 빈 목록)을 돌려준다.
    /// </summary>
    public sealed class MemoryOps : ISystemOps, ICancelAware
    {
        /// <summary>가짜 프린터 한 대.</summary>
        public sealed class MemPrinter
        {
            /// <summary>
            /// AddPrinter stores these values and the GetPrinter methods hand them back;
            /// SetPrinterPort is the only method of this class that changes one afterwards.
            /// </summary>
            public string Driver { get; set; }
            public string Port { get; set; }
            public string PrintProcessor { get; set; }
            public string Datatype { get; set; }
        }

        /// <summary>
        /// Holds plain and expandable string values alike; the case-insensitive comparer makes keys
        /// that differ only in letter case the same value.
        /// </summary>
        public Dictionary<string, string> Registry { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only meaningful for keys also in Registry: GetRegistryKind looks here only after finding
        /// the key there, and Remove clears the mark together with the value.
        /// </summary>
        public HashSet<string> ExpandStrings { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Binary values, copied on the way in and on the way out.
        /// </summary>
        public Dictionary<string, byte[]> RegistryBytes { get; } = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// DWORD values, which GetRegistryKind reports as RegKind.Other rather than as a kind of
        /// their own.
        /// </summary>
        public Dictionary<string, int> RegistryDwords { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>예약 작업 경로 → 켜짐.</summary>
        public Dictionary<string, bool> Tasks { get; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by printer name ignoring case, so AddPrinter refuses a name that is already
        /// present in any letter case.
        /// </summary>
        public Dictionary<string, MemPrinter> Printers { get; } = new Dictionary<string, MemPrinter>(StringComparer.OrdinalIgnoreCase);
        /// <summary>서비스 이름 → 실행 중.</summary>
        public Dictionary<string, bool> Services { get; } = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>인쇄 대기 폴더의 파일 수.</summary>
        public int SpoolFiles { get; set; }
        /// <summary>hosts 파일 내용. null 이면 읽지 못하는 파일.</summary>
        public byte[] Hosts { get; set; }
        /// <summary>
        /// ListAdapterDns hands out copies of these entries, while SetAdapterDns changes the
        /// matching entry in place.
        /// </summary>
        public List<AdapterDns> Adapters { get; } = new List<AdapterDns>();
        /// <summary>RunProcess 대신 답하는 것 (파일, 인수). 없으면 프로그램이 돌고 0 으로 끝난 것으로 답한다.</summary>
        public Func<string, string, ProcResult> ProcHandler { get; set; }

        /// <summary>FixRunner 가 넘겨 주는 취소 신호 — 서비스 멈춤을 기다리는 동안 본다(WinOps 처럼).</summary>
        public System.Threading.CancellationToken Cancel { get; set; }

        /// <summary>
        /// Method names added by Fail, matched ordinally, so "setregistrybytes" would not make
        /// SetRegistryBytes fail.
        /// </summary>
        private readonly HashSet<string> _failing = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>이름이 같은 ISystemOps 연산을 이제부터 실패시킨다 (예: "SetRegistryBytes").</summary>
        public void Fail(string method) { _failing.Add(method); }

        private bool Failing(string method) { return _failing.Contains(method); }

        /// <summary>값 하나의 열쇠 — 32비트 보기는 하이브 이름 뒤에 "32" 를 붙여 따로 둔다.</summary>
        public static string RegKey(string hive, string keyPath, string name, bool wow64_32)
        {
            // Example: RegKey("hklm", @"\Software\X\", "Val", true) gives HKLM32\Software\X|Val.
            // The hive is upper-cased, the outer backslashes are trimmed from the path, and the
            // '|' keeps a value name apart from a deeper key path; a null hive or path becomes
            // empty.
            return (hive ?? "").ToUpperInvariant() + (wow64_32 ? "32" : "") + "\\" + (keyPath ?? "").Trim('\\') + "|" + name;
        }

        // ── 레지스트리

        public bool DeleteRegistryValue(string hive, string keyPath, string name, bool wow64_32)
        {
            if (Failing("DeleteRegistryValue")) return false;
            // True only if a value of some kind was stored under that key.
            return Remove(RegKey(hive, keyPath, name, wow64_32));
        }

        /// <summary>한 이름은 한 종류로만 있다 — 쓰기 전에 다른 종류의 값을 치운다.</summary>
        private bool Remove(string k)
        {
            // The non-short-circuit | runs all three Remove calls, so a key is cleared from every
            // dictionary even after an earlier call returned true.
            bool had = Registry.Remove(k) | RegistryBytes.Remove(k) | RegistryDwords.Remove(k);
            // Cleared as well, so an old expandable mark cannot make a later plain string read
            // back as ExpandString.
            ExpandStrings.Remove(k);
            return had;
        }

        public bool SetRegistryString(string hive, string keyPath, string name, string value, bool wow64_32)
        {
            // A null value is refused rather than stored.
            if (Failing("SetRegistryString") || value == null) return false;
            string k = RegKey(hive, keyPath, name, wow64_32);
            // Removing first leaves the name under one kind only; a binary or DWORD value of the
            // same name disappears.
            Remove(k);
            Registry[k] = value;
            return true;
        }

        public bool SetRegistryExpandString(string hive, string keyPath, string name, string value, bool wow64_32)
        {
            if (Failing("SetRegistryExpandString") || value == null) return false;
            string k = RegKey(hive, keyPath, name, wow64_32);
            Remove(k);
            Registry[k] = value;
            // The mark is what makes GetRegistryKind report ExpandString; GetRegistryString still
            // returns the stored text unexpanded.
            ExpandStrings.Add(k);
            return true;
        }

        public string GetRegistryString(string hive, string keyPath, string name, bool wow64_32)
        {
            // Gives null both when failing and when the key holds no string, including when a
            // binary or DWORD value has that name.
            if (Failing("GetRegistryString")) return null;
            string v;
            return Registry.TryGetValue(RegKey(hive, keyPath, name, wow64_32), out v) ? v : null;
        }

        public List<string> GetRegistryValueNames(string hive, string keyPath, bool wow64_32)
        {
            // A failing call gives an empty list, not null.
            if (Failing("GetRegistryValueNames")) return new List<string>();
            // With an empty name the prefix ends in '|', for example HKLM\Software\X|, so only
            // values of that exact key match; HKLM\Software\X\Y|v does not. The text after the
            // prefix is the value name.
            string prefix = RegKey(hive, keyPath, "", wow64_32);
            // All three kinds are searched; the names come back unsorted.
            return Registry.Keys.Concat(RegistryBytes.Keys).Concat(RegistryDwords.Keys)
                .Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(k => k.Substring(prefix.Length)).ToList();
        }

        public RegKind GetRegistryKind(string hive, string keyPath, string name, bool wow64_32)
        {
            // A failing call gives RegKind.Other, the same answer a DWORD value gets, rather than
            // Missing.
            if (Failing("GetRegistryKind")) return RegKind.Other;
            string k = RegKey(hive, keyPath, name, wow64_32);
            // Registry is checked first, then RegistryBytes, then RegistryDwords; the result is
            // Missing only when none of them holds the key.
            if (Registry.ContainsKey(k)) return ExpandStrings.Contains(k) ? RegKind.ExpandString : RegKind.String;
            if (RegistryBytes.ContainsKey(k)) return RegKind.Binary;
            return RegistryDwords.ContainsKey(k) ? RegKind.Other : RegKind.Missing;
        }

        public byte[] GetRegistryBytes(string hive, string keyPath, string name, bool wow64_32)
        {
            if (Failing("GetRegistryBytes")) return null;
            byte[] v;
            // Returns a clone, so a caller that edits the array does not change the stored value.
            return RegistryBytes.TryGetValue(RegKey(hive, keyPath, name, wow64_32), out v) ? (byte[])v.Clone() : null;
        }

        public bool SetRegistryBytes(string hive, string keyPath, string name, byte[] data, bool wow64_32)
        {
            if (Failing("SetRegistryBytes") || data == null) return false;
            string k = RegKey(hive, keyPath, name, wow64_32);
            Remove(k);
            // Stores a clone, so later edits to the caller's array do not reach the stored value.
            RegistryBytes[k] = (byte[])data.Clone();
            return true;
        }

        public int? GetRegistryDword(string hive, string keyPath, string name, bool wow64_32)
        {
            if (Failing("GetRegistryDword")) return null;
            int v;
            return RegistryDwords.TryGetValue(RegKey(hive, keyPath, name, wow64_32), out v) ? v : (int?)null;
        }

        public bool SetRegistryDword(string hive, string keyPath, string name, int value, bool wow64_32)
        {
            if (Failing("SetRegistryDword")) return false;
            string k = RegKey(hive, keyPath, name, wow64_32);
            Remove(k);
            RegistryDwords[k] = value;
            return true;
        }

        // ── 파일 · 작업 · 프로그램 실행 (메모리 속 PC 에는 파일이 없다)

        public bool MoveFile(string from, string to) { return false; }

        public bool HasReparsePoint(string path) { return false; }

        public bool SetTaskEnabled(string taskPath, bool enabled)
        {
            // Only tasks already in Tasks can be switched; an unknown path is refused, not added.
            if (Failing("SetTaskEnabled") || taskPath == null || !Tasks.ContainsKey(taskPath)) return false;
            Tasks[taskPath] = enabled;
            return true;
        }

        public ProcResult RunProcess(string file, string args, int timeoutMs)
        {
            // A failing call reports not started; with no ProcHandler every program counts as
            // started and exiting with 0, and a handler that returns null is also read as not
            // started.
            if (Failing("RunProcess")) return new ProcResult { Started = false };
            if (ProcHandler == null) return new ProcResult { Started = true, ExitCode = 0 };
            return ProcHandler(file, args) ?? new ProcResult { Started = false };
        }

        // ── 프린터 · 서비스

        public List<string> ListPrinters()
        {
            // A failing call gives an empty list, which looks the same as having no printers.
            return Failing("ListPrinters") ? new List<string>() : Printers.Keys.ToList();
        }

        /// <summary>프린터 이름 → 포트.</summary>
        public Dictionary<string, string> ListPrinterPorts()
        {
            if (Failing("ListPrinterPorts")) return new Dictionary<string, string>();
            // Uses the same comparer as Printers, so the keys cannot clash and ToDictionary cannot
            // meet a duplicate key.
            return Printers.ToDictionary(p => p.Key, p => p.Value.Port, StringComparer.OrdinalIgnoreCase);
        }

        private MemPrinter Find(string printer)
        {
            MemPrinter p;
            // A null name returns null before TryGetValue, which throws on a null key.
            return printer != null && Printers.TryGetValue(printer, out p) ? p : null;
        }

        public string GetPrinterPort(string printer)
        {
            // A failing call and an unknown printer both give null.
            var p = Failing("GetPrinterPort") ? null : Find(printer);
            return p == null ? null : p.Port;
        }

        public string GetPrinterDriver(string printer)
        {
            var p = Failing("GetPrinterDriver") ? null : Find(printer);
            return p == null ? null : p.Driver;
        }

        public bool SetPrinterPort(string printer, string port)
        {
            var p = Failing("SetPrinterPort") ? null : Find(printer);
            // An empty or null port is refused; any other port text is stored as given, without
            // trimming.
            if (p == null || string.IsNullOrEmpty(port)) return false;
            p.Port = port;
            return true;
        }

        public bool DeletePrinter(string printer)
        {
            // Remove returns false for an unknown name, so a second delete of the same printer
            // fails.
            return !Failing("DeletePrinter") && printer != null && Printers.Remove(printer);
        }

        public string GetPrinterPrintProcessor(string printer)
        {
            var p = Failing("GetPrinterPrintProcessor") ? null : Find(printer);
            return p == null ? null : p.PrintProcessor;
        }

        public string GetPrinterDatatype(string printer)
        {
            var p = Failing("GetPrinterDatatype") ? null : Find(printer);
            return p == null ? null : p.Datatype;
        }

        public bool AddPrinter(string name, string driver, string port, string printProcessor = null, string datatype = null)
        {
            if (Failing("AddPrinter") || string.IsNullOrEmpty(name) || Printers.ContainsKey(name)) return false;
            // A null processor or datatype is stored as null.
            Printers[name] = new MemPrinter { Driver = driver, Port = port, PrintProcessor = printProcessor, Datatype = datatype };
            return true;
        }

        public bool StopService(string name, int timeoutMs)
        {
            // Only services already in Services can be stopped; an unknown name is refused, not
            // added.
            if (Failing("StopService") || name == null || !Services.ContainsKey(name)) return false;
            Services[name] = false;
            // The service is marked stopped before the token is checked, so a cancelled run throws
            // OperationCanceledException with the service already stopped; the default token never
            // throws.
            Cancel.ThrowIfCancellationRequested();
            return true;
        }

        public bool StartService(string name, int timeoutMs)
        {
            if (Failing("StartService") || name == null || !Services.ContainsKey(name)) return false;
            Services[name] = true;
            return true;
        }

        public bool IsServiceRunning(string name)
        {
            bool running;
            // Null, unknown names and failing calls all give false, the same as a stopped service.
            return !Failing("IsServiceRunning") && name != null && Services.TryGetValue(name, out running) && running;
        }

        /// <summary>메모리 속 PC 의 서비스는 서로 기대지 않는다.</summary>
        public List<string> RunningDependents(string name) { return new List<string>(); }

        public bool IsServiceDisabled(string name) { return false; }

        /// <summary>지운 파일 수, 지우지 못하면 -1.</summary>
        public int DeleteSpoolFiles()
        {
            if (Failing("DeleteSpoolFiles")) return -1;
            // Reports the count, then clears it: with SpoolFiles at 3 the first call gives 3 and
            // the next gives 0.
            int n = SpoolFiles;
            SpoolFiles = 0;
            return n;
        }

        // ── hosts · 랜카드 DNS

        public byte[] ReadHostsFile()
        {
            // A null Hosts and a failing read both give null; otherwise the caller receives a
            // copy.
            return Failing("ReadHostsFile") || Hosts == null ? null : (byte[])Hosts.Clone();
        }

        /// <summary>지금 내용이 expectedCurrent 와 같을 때만 쓴다.</summary>
        public bool WriteHostsFile(byte[] expectedCurrent, byte[] content)
        {
            // Writes only when the stored bytes match expectedCurrent as FixHelp.SameBytes judges
            // them, so a change made between the caller's read and this write is not overwritten.
            if (Failing("WriteHostsFile") || content == null || !FixHelp.SameBytes(Hosts, expectedCurrent)) return false;
            Hosts = (byte[])content.Clone();
            return true;
        }

        /// <summary>사본을 준다 — 받은 쪽이 바꿔도 이 PC 는 그대로다.</summary>
        public List<AdapterDns> ListAdapterDns()
        {
            // A failing call gives null here, unlike the list methods above, which give an empty
            // list.
            if (Failing("ListAdapterDns")) return null;
            // StaticServers is copied into a new list, so editing a returned adapter's servers
            // leaves Adapters unchanged.
            return Adapters.Select(a => new AdapterDns
            {
                Id = a.Id, Name = a.Name, Dhcp = a.Dhcp,
                StaticServers = a.StaticServers == null ? null : a.StaticServers.ToList()
            }).ToList();
        }

        /// <summary>servers 가 null 이면 자동(DHCP) DNS — 정해 둔 목록을 비운다.</summary>
        public bool SetAdapterDns(string adapterId, IList<string> servers)
        {
            // The adapter id is matched ignoring case; an unknown id and a failing call both give
            // false.
            var a = Failing("SetAdapterDns") ? null
                : Adapters.FirstOrDefault(x => string.Equals(x.Id, adapterId, StringComparison.OrdinalIgnoreCase));
            if (a == null) return false;
            // Both branches store a fresh list, and the Dhcp flag is left as it was.
            a.StaticServers = servers == null ? new List<string>() : servers.ToList();
            return true;
        }
    }
}
