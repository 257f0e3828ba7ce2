/*
 * Carries out the system operations against the live machine: registry reads and writes through a
 * base key picked by hive and view, guarded file moves, Task Scheduler toggling through late-bound
 * COM, and reparse-point checks along a path. Printer, service, spool-file, DNS, hosts-file and
 * process work is forwarded to Spooler, SpoolFolder, NetTamperOps and ProcessRunner. Each registry
 * method opens its base key in a using block, so no handle outlives a call. The registry, move and
 * task methods catch exceptions and report failure only through their return value: false, null,
 * an empty list or RegKind.Other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

namespace PCSolver.Core.Win
{
    /// <summary>Win32/OS 연산의 실제 구현.</summary>
    public sealed class WinOps : ISystemOps, ICancelAware
    {
        /// <summary>
        /// This object keeps no token of its own; setting Cancel replaces Spooler's token.
        /// </summary>
        public CancellationToken Cancel { get => Spooler.Cancel; set => Spooler.Cancel = value; }
        /// <summary>
        /// Only "HKCU" and "HKLM" are mapped, in any letter case, and anything else returns null,
        /// which every caller turns into its failure value. On a 64-bit OS the flag picks the view
        /// explicitly, so ("hklm", true) opens LocalMachine in Registry32 whatever the bitness of
        /// this process. On a 32-bit OS the flag is ignored and Default is used.
        /// </summary>
        static RegistryKey OpenBase(string hive, bool wow64_32)
        {
            RegistryHive h;
            if (string.Equals(hive, "HKCU", StringComparison.OrdinalIgnoreCase)) h = RegistryHive.CurrentUser;
            else if (string.Equals(hive, "HKLM", StringComparison.OrdinalIgnoreCase)) h = RegistryHive.LocalMachine;
            else return null;
            var v = Environment.Is64BitOperatingSystem
                ? (wow64_32 ? RegistryView.Registry32 : RegistryView.Registry64)
                : RegistryView.Default;
            return RegistryKey.OpenBaseKey(h, v);
        }

        /// <summary>
        /// Returns true only when the key opens writable and the value existed and was deleted. A
        /// missing key or value, an unknown hive or an access error all give false.
        /// </summary>
        public bool DeleteRegistryValue(string hive, string keyPath, string name, bool wow64_32)
        {
            if (string.IsNullOrEmpty(keyPath) || name == null) return false;
            try
            {
                using (var @base = OpenBase(hive, wow64_32))
                {
                    if (@base == null) return false;
                    using (var k = @base.OpenSubKey(keyPath, writable: true))
                    {
                        if (k == null) return false;
                        k.GetValueKind(name);          // 없으면 예외 → false
                        k.DeleteValue(name, throwOnMissingValue: true);
                        return true;
                    }
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Shared writer behind every Set* method. CreateSubKey creates any missing keys along
        /// keyPath and opens the result writable, then SetValue stores the value with the given
        /// kind. A null value, such as a null array from SetRegistryBytes, returns false before
        /// anything is created.
        /// </summary>
        static bool WriteValue(string hive, string keyPath, string name, object value,
                               RegistryValueKind kind, bool wow64_32)
        {
            if (string.IsNullOrEmpty(keyPath) || name == null || value == null) return false;
            try
            {
                using (var @base = OpenBase(hive, wow64_32))
                {
                    if (@base == null) return false;
                    using (var k = @base.CreateSubKey(keyPath))   // 키가 없으면 생성, 있으면 엶
                    {
                        if (k == null) return false;
                        k.SetValue(name, value, kind);
                        return true;
                    }
                }
            }
            catch (Exception) { return false; }
        }
        public bool SetRegistryString(string hive, string keyPath, string name, string value, bool wow64_32)
            => WriteValue(hive, keyPath, name, value, RegistryValueKind.String, wow64_32);
        public bool SetRegistryExpandString(string hive, string keyPath, string name, string value, bool wow64_32)
            => WriteValue(hive, keyPath, name, value, RegistryValueKind.ExpandString, wow64_32);
        public bool SetRegistryBytes(string hive, string keyPath, string name, byte[] data, bool wow64_32)
            => WriteValue(hive, keyPath, name, data, RegistryValueKind.Binary, wow64_32);

        /// <summary>
        /// Missing means the key or the named value is absent. Other covers bad input, an unknown
        /// hive, an unlisted kind such as DWord, and any exception, so callers can tell absence
        /// apart from an unreadable or unexpected value.
        /// </summary>
        public RegKind GetRegistryKind(string hive, string keyPath, string name, bool wow64_32)
        {
            if (string.IsNullOrEmpty(keyPath) || name == null) return RegKind.Other;
            try
            {
                using (var @base = OpenBase(hive, wow64_32))
                {
                    if (@base == null) return RegKind.Other;
                    using (var k = @base.OpenSubKey(keyPath, writable: false))
                    {
                        if (k == null) return RegKind.Missing;
                        // The name list is checked first, ignoring case as the registry does. A
                        // missing value therefore returns Missing here, instead of throwing from
                        // GetValueKind and ending up as Other.
                        if (!k.GetValueNames().Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)))
                            return RegKind.Missing;
                        switch (k.GetValueKind(name))
                        {
                            case RegistryValueKind.String: return RegKind.String;
                            case RegistryValueKind.ExpandString: return RegKind.ExpandString;
                            case RegistryValueKind.Binary: return RegKind.Binary;
                            default: return RegKind.Other;
                        }
                    }
                }
            }
            catch (Exception) { return RegKind.Other; }
        }

        /// <summary>
        /// Only a Binary value yields bytes; any other kind gives null. A missing value makes
        /// GetValueKind throw, and the catch also turns that into null.
        /// </summary>
        public byte[] GetRegistryBytes(string hive, string keyPath, string name, bool wow64_32)
        {
            if (string.IsNullOrEmpty(keyPath) || name == null) return null;
            try
            {
                using (var @base = OpenBase(hive, wow64_32))
                {
                    if (@base == null) return null;
                    using (var k = @base.OpenSubKey(keyPath, writable: false))
                    {
                        if (k == null) return null;
                        if (k.GetValueKind(name) != RegistryValueKind.Binary) return null;
                        return k.GetValue(name) as byte[];
                    }
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Accepts only String and ExpandString. Other kinds, a missing key and a missing value
        /// (GetValueKind throws) all give null, so a null result does not say which case occurred.
        /// </summary>
        public string GetRegistryString(string hive, string keyPath, string name, bool wow64_32)
        {
            if (string.IsNullOrEmpty(keyPath) || name == null) return null;
            try
            {
                using (var @base = OpenBase(hive, wow64_32))
                {
                    if (@base == null) return null;
                    using (var k = @base.OpenSubKey(keyPath, writable: false))
                    {
                        if (k == null) return null;
                        var kind = k.GetValueKind(name);
                        if (kind != RegistryValueKind.String && kind != RegistryValueKind.ExpandString) return null;
                        // ExpandString은 환경변수를 펼쳐 왔던 것이라, 펼치지 않는 원문으로 돌려야 함
                        return k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                    }
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Never returns null: bad input, an unknown hive, an absent key and any exception all give
        /// an empty list, so an empty result does not prove the key exists.
        /// </summary>
        public List<string> GetRegistryValueNames(string hive, string keyPath, bool wow64_32)
        {
            try
            {
                if (string.IsNullOrEmpty(keyPath)) return new List<string>();
                using (var @base = OpenBase(hive, wow64_32))
                {
                    if (@base == null) return new List<string>();
                    using (var k = @base.OpenSubKey(keyPath, writable: false))
                        return k == null ? new List<string>() : k.GetValueNames().ToList();
                }
            }
            catch (Exception) { return new List<string>(); }
        }

        /// <summary>
        /// Moves only when the source file exists, no file or folder sits at the target, and the
        /// target's parent folder already exists. File.Move does not create folders, and refusing
        /// an occupied target means nothing is overwritten. Any exception gives false.
        /// </summary>
        public bool MoveFile(string from, string to)
        {
            if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to)) return false;
            try
            {
                if (!File.Exists(from)) return false;           // 되돌리기 대상이 이미 없으면 실패로 — 사실을 보여줌
                if (File.Exists(to) || Directory.Exists(to)) return false;
                var dir = Path.GetDirectoryName(Path.GetFullPath(to));
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
                File.Move(from, to);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Connects through the ProgID, looks taskPath up from the root folder and sets Enabled. It
        /// reports success only when reading Enabled back gives the requested value; a missing task
        /// or any COM or binder error throws and becomes false.
        /// </summary>
        public bool SetTaskEnabled(string taskPath, bool enabled)
        {
            if (string.IsNullOrWhiteSpace(taskPath)) return false;
            object svc = null, folder = null, task = null;
            try
            {
                var t = Type.GetTypeFromProgID("Schedule.Service");
                if (t == null) return false;                     // 이 Windows에 TS 서비스가 없음
                svc = Activator.CreateInstance(t);
                // dynamic + RuntimeBinder로 late-bound 호출. 인터페이스 고정 캐스팅을
                // 쓰지 않아 TaskScheduler DLL·서비스 존재 여부와 무관하게 빌드·동작함.
                dynamic s = svc;
                s.Connect();
                folder = s.GetFolder("\\");
                dynamic f = folder;
                task = f.GetTask(taskPath);
                dynamic d = task;
                d.Enabled = enabled;
                return (bool)d.Enabled == enabled;               // 곧바로 읽어 확인
            }
            catch (Exception) { return false; }
            finally
            {
                // Objects are released in the reverse order they were acquired. A null entry means
                // that step was never reached, and a failed release is ignored so the remaining
                // objects are still released.
                foreach (var o in new[] { task, folder, svc })
                {
                    if (o == null) continue;
                    try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(o); } catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Walks the path one component at a time below the root and returns true at the first
        /// existing component flagged as a reparse point. For C:\a\b it checks C:\a and then
        /// C:\a\b; the root itself is never checked. A component that does not exist ends the walk
        /// with false.
        /// </summary>
        public bool HasReparsePoint(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return true;   // 모르겠으면 못 쓰는 쪽
                string full = Path.GetFullPath(path);
                string root = Path.GetPathRoot(full);
                if (string.IsNullOrEmpty(root)) return true;
                string cur = root.TrimEnd('\\');
                foreach (var seg in full.Substring(root.Length).Split('\\'))
                {
                    // Empty pieces from doubled or trailing separators are skipped so cur never
                    // gains an empty component.
                    if (seg.Length == 0) continue;
                    cur = cur + "\\" + seg;
                    FileAttributes a;
                    try { a = File.GetAttributes(cur); }
                    catch (FileNotFoundException) { return false; }      // 이 조각 아래는 없으니 가리킬 연결지점도 없다
                    catch (DirectoryNotFoundException) { return false; }
                    if ((a & FileAttributes.ReparsePoint) != 0) return true;
                }
                return false;
            }
            catch (Exception) { return true; }                       // 경로 판독 자체가 이상하면 못 쓰는 쪽
        }

        public ProcResult RunProcess(string file, string args, int timeoutMs) => ProcessRunner.Run(file, args, timeoutMs);

        // SpoolerOps를 ISystemOps 메서드로 전달 (액션은 인터페이스만 호출)
        public List<string> ListPrinters() => Spooler.ListPrinters();
        public Dictionary<string, string> ListPrinterPorts() => Spooler.ListPrinterPorts();
        public string GetPrinterPort(string printer) => Spooler.GetPrinterPort(printer);
        public string GetPrinterDriver(string printer) => Spooler.GetPrinterDriver(printer);
        public bool SetPrinterPort(string printer, string port) => Spooler.SetPrinterPort(printer, port);
        public bool DeletePrinter(string printer) => Spooler.DeletePrinterByName(printer);
        public string GetPrinterPrintProcessor(string printer) => Spooler.GetPrinterPrintProcessor(printer);
        public string GetPrinterDatatype(string printer) => Spooler.GetPrinterDatatype(printer);
        public bool AddPrinter(string name, string driver, string port,
            string printProcessor = null, string datatype = null)
            => Spooler.AddPrinterByName(name, driver, port, printProcessor, datatype);
        public List<string> RunningDependents(string name) => Spooler.RunningDependents(name);
        public bool IsServiceDisabled(string name) => Spooler.IsServiceDisabled(name);
        public bool StopService(string name, int timeoutMs) => Spooler.StopService(name, timeoutMs);
        public bool StartService(string name, int timeoutMs) => Spooler.StartService(name, timeoutMs);
        public bool IsServiceRunning(string name) => Spooler.IsServiceRunning(name);
        /// <summary>
        /// Clears the folder that SpoolFolder.PrintersFolder returns, passing RetryForRealSpooler
        /// as DeleteIn's second argument, and returns DeleteIn's result unchanged.
        /// </summary>
        public int DeleteSpoolFiles() => SpoolFolder.DeleteIn(SpoolFolder.PrintersFolder(),
                                                              SpoolFolder.RetryForRealSpooler);

        // ── 통신 보조 (NetTamperOps 표면 위임)
        public int? GetRegistryDword(string hive, string keyPath, string name, bool wow64_32)
        {
            if (string.IsNullOrEmpty(keyPath) || name == null) return null;
            try
            {
                // The base key is disposed only after NetTamperOps.GetDword returns, because that
                // call reads through it. A null base gives null.
                using (var @base = OpenBase(hive, wow64_32))
                    return @base == null ? null : NetTamperOps.GetDword(@base, keyPath, name);
            }
            catch (Exception) { return null; }
        }
        /// <summary>
        /// Stores the value as DWord through the same create-then-set path as the string and binary
        /// setters.
        /// </summary>
        public bool SetRegistryDword(string hive, string keyPath, string name, int value, bool wow64_32)
            => WriteValue(hive, keyPath, name, value, RegistryValueKind.DWord, wow64_32);
        public byte[] ReadHostsFile() => NetTamperOps.ReadHosts();
        public bool WriteHostsFile(byte[] expectedCurrent, byte[] content)
            => NetTamperOps.WriteHosts(this, expectedCurrent, content);
        public List<AdapterDns> ListAdapterDns() => NetTamperOps.ListAdapters();
        public bool SetAdapterDns(string adapterId, IList<string> servers) => NetTamperOps.SetDns(adapterId, servers);
    }
}
