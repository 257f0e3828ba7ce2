/*
 * Declares the shared vocabulary of the program: enums for severity, row tone, busy state, summary
 * cards and stop reasons, plus string constants naming each kind of fix and AI choice. Interfaces
 * define the pluggable parts: collect steps run against a ScanContext, fixers apply and undo
 * findings, and sources supply perf samples, server posts and system operations. A fixer reaches
 * the machine only through the ISystemOps it is handed, and Apply hands back an UndoRecord that
 * Undo later consumes.
 */
using Newtonsoft.Json;
using PCSolver.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PCSolver
{
    public enum ElevationAction { RunAsIs, Relaunch, ContinueCheckOnly }
}
namespace PCSolver.Core
{
    public static class AiChoices
    {
        public const string Other = "other";
        public const string NotFixed = "not_fixed";
    }

    /// <summary>
    /// None is the first member, so a default or unset AiStop reads as None.
    /// </summary>
    public enum AiStop { None, EndState, Expired, NotFound, Refused, TimeLimit, Cancelled }

    /// <summary>
    /// Idle is value 0, so a default-initialized Busy field starts out idle.
    /// </summary>
    public enum Busy { Idle, Scanning, Fixing, Undoing, Uploading }

    public enum Category { Adware, Printer, PcHealth }

    /// <summary>
    /// Values are plain strings, the same type that IFixer.Kind exposes.
    /// </summary>
    public static class FixKinds
    {
        public const string RunEntryOff = "run-entry-off";
        public const string TaskOff = "task-off";
        public const string Uninstall = "uninstall";
        public const string ExtBlock = "ext-block";
        public const string DefenderScan = "defender-scan";
        /// <summary>
        /// The stored text is "browser-reset-open", not "browser-reset", so any match against
        /// stored or received kinds must use this value rather than the constant's name.
        /// </summary>
        public const string BrowserReset = "browser-reset-open";
        public const string PrinterPort = "printer-port";
        public const string PrinterCopyDelete = "printer-copy-delete";
        public const string SpoolClear = "spool-clear";
        public const string DnsReset = "dns-reset";
        public const string HostsClean = "hosts-clean";
        public const string ProxyOff = "proxy-off";
        public const string PolicyRemove = "policy-remove";
    }

    public interface ICancelAware
    {
        /// <summary>
        /// The token has a setter, so a caller can assign it on the object before starting the
        /// work.
        /// </summary>
        System.Threading.CancellationToken Cancel { get; set; }
    }

    public interface ICollectStep
    {
        string Name { get; }
        void Run(ScanContext ctx);
    }

    public interface IFixer
    {
        string Kind { get; }
        /// <summary>
        /// The UndoRecord produced here is the input that Undo expects, so a caller must keep it to
        /// reverse the change later.
        /// </summary>
        FixResult Apply(Finding f, ISystemOps ops, out UndoRecord undo);
        FixResult Undo(UndoRecord r, ISystemOps ops);
    }

    public interface IPerfSource
    {
        PerfSample Sample();
    }

    public interface IServerTransport
    {
        /// <summary>
        /// The body arrives already serialized as a string, and the bearer and timeout are given
        /// per call rather than fixed on the transport.
        /// </summary>
        TransportAnswer PostJson(string path, string json, string bearer, TimeSpan timeout);
    }

    public interface ISystemOps
    {
        bool DeleteRegistryValue(string hive, string keyPath, string name, bool wow64_32);
        bool SetRegistryString(string hive, string keyPath, string name, string value, bool wow64_32);
        string GetRegistryString(string hive, string keyPath, string name, bool wow64_32);
        List<string> GetRegistryValueNames(string hive, string keyPath, bool wow64_32);
        RegKind GetRegistryKind(string hive, string keyPath, string name, bool wow64_32);
        bool SetRegistryExpandString(string hive, string keyPath, string name, string value, bool wow64_32);
        byte[] GetRegistryBytes(string hive, string keyPath, string name, bool wow64_32);
        bool SetRegistryBytes(string hive, string keyPath, string name, byte[] data, bool wow64_32);
        bool MoveFile(string from, string to);
        bool HasReparsePoint(string path);
        bool SetTaskEnabled(string taskPath, bool enabled);
        ProcResult RunProcess(string file, string args, int timeoutMs);
        List<string> ListPrinters();
        Dictionary<string, string> ListPrinterPorts();
        string GetPrinterPort(string printer);
        string GetPrinterDriver(string printer);
        bool SetPrinterPort(string printer, string port);
        bool DeletePrinter(string printer);
        string GetPrinterPrintProcessor(string printer);
        string GetPrinterDatatype(string printer);
        /// <summary>
        /// The print processor and datatype default to null, so callers can omit them.
        /// </summary>
        bool AddPrinter(string name, string driver, string port, string printProcessor = null, string datatype = null);
        bool StopService(string name, int timeoutMs);
        bool StartService(string name, int timeoutMs);
        bool IsServiceRunning(string name);
        List<string> RunningDependents(string name);
        bool IsServiceDisabled(string name);
        int DeleteSpoolFiles();
        int? GetRegistryDword(string hive, string keyPath, string name, bool wow64_32);
        bool SetRegistryDword(string hive, string keyPath, string name, int value, bool wow64_32);
        byte[] ReadHostsFile();
        bool WriteHostsFile(byte[] expectedCurrent, byte[] content);
        List<AdapterDns> ListAdapterDns();
        bool SetAdapterDns(string adapterId, IList<string> servers);
    }

    /// <summary>
    /// Missing is value 0, so default(RegKind) equals Missing.
    /// </summary>
    public enum RegKind { Missing, String, ExpandString, Binary, Other }

    public enum RowTone { Danger, Caution, Ok, Fixed, Guide, Failed }

    /// <summary>
    /// The underlying values rise from Ok (0) to Danger (2), so numeric comparisons order findings
    /// by severity.
    /// </summary>
    public enum Severity { Ok, Caution, Danger }

    public enum SummaryCard { None, Danger, Caution, Adware, Printer }
}
namespace PCSolver.Core.Disk
{
    public enum DiskHealthSource { None, Nvme, Ata }
}
namespace PCSolver.Core.Parse
{
    public enum AppFailKind { Crash, Hang }

}
namespace PCSolver.Core.Judge
{
    public static class CrashFeatures
    {
        /// <summary>
        /// A const is copied into every referencing assembly at compile time, so changing this
        /// value only takes effect where the dependent code is rebuilt.
        /// </summary>
        public const bool DumpDriverEnabled = true;
    }
}
