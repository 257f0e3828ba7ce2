/*
 * Plain data holders that carry a scan from its inputs to its findings. A ScanContext bundles the
 * input groups (backup, space, connections, adware, printer, health and tamper) with the
 * ScanResult being built, and judges such as TamperJudge turn those inputs into Finding objects.
 * Several groups use AppInfo.Unknown for numbers not yet read. They use null rather than an empty
 * list when a source was not read.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace PCSolver.Core
{
    /// <summary>
    /// One detected problem. In TamperJudge the Id doubles as a stable key such as
    /// "dns:&lt;adapter&gt;", "hosts", "proxy" or "policy:&lt;browser&gt;:&lt;hive&gt;". FixKind
    /// names the repair offered and is left null when none is offered.
    /// </summary>
    public class Finding
    {
        public string Id { get; set; }
        public Category Category { get; set; }
        public Severity Severity { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public string FixKind { get; set; }
        public string FixLabel { get; set; }
        /// <summary>
        /// Created empty, so judges can store entries by key without a null check; values are plain
        /// strings, with lists joined by commas or newlines.
        /// </summary>
        public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// The outcome of one scan: a machine summary, identifying values, findings, and what could not
    /// be collected.
    /// </summary>
    public class ScanResult
    {
        public string ScanId { get; set; }
        /// <summary>
        /// Kst formatters convert this to Korea time whatever offset it carries.
        /// </summary>
        public DateTimeOffset AtKst { get; set; }
        public bool IsAdmin { get; set; }
        public string AppVersion { get; set; }
        public bool OtherAccount { get; set; }
        public bool IsRecheck { get; set; }
        /// <summary>
        /// Perf, AppFailDetails, RecentChanges and RecentChangesMissing have no initializer and
        /// stay null until set, unlike the collections further down.
        /// </summary>
        public PerfSummary Perf { get; set; }
        public List<Parse.AppFailDetail> AppFailDetails { get; set; }
        public List<Parse.RecentChange> RecentChanges { get; set; }
        public bool RecentChangesCapped { get; set; }
        public List<string> RecentChangesMissing { get; set; }
        public SystemSummary System { get; set; } = new SystemSummary();
        public Fingerprint Fingerprint { get; set; } = new Fingerprint();
        public List<Finding> Findings { get; set; } = new List<Finding>();
        /// <summary>
        /// These start empty, so a scan with no errors and no unread categories holds empty lists
        /// rather than null.
        /// </summary>
        public List<string> CollectorErrors { get; set; } = new List<string>();
        public List<Category> UnreadCategories { get; set; } = new List<Category>();
    }

    /// <summary>
    /// Bundles the inputs of one scan with the ScanResult being built. Backup, Space and
    /// Connections start null, while the four input groups and Result are created up front.
    /// </summary>
    public class ScanContext
    {
        public BackupStatus Backup { get; set; }
        public SpaceUse Space { get; set; }
        public List<ConnectionInfo> Connections { get; set; }
        /// <summary>
        /// A default token never signals cancellation.
        /// </summary>
        public CancellationToken Cancel { get; set; }
        public ScanResult Result { get; set; } = new ScanResult();
        public AdwareInputs Adware { get; set; } = new AdwareInputs();
        public PrinterInputs Printer { get; set; } = new PrinterInputs();
        public HealthInputs Health { get; set; } = new HealthInputs();
        public TamperInputs Tamper { get; set; } = new TamperInputs();
    }

    /// <summary>
    /// MemoryUsedPct, UptimeDays and StartupCount start at AppInfo.Unknown, so an unread value is
    /// told apart from a real zero. MemoryBytes has no such marker and starts at 0.
    /// </summary>
    public class SystemSummary
    {
        public string WindowsName { get; set; }
        public string WindowsBuild { get; set; }
        public string Model { get; set; }
        public string Cpu { get; set; }
        public long MemoryBytes { get; set; }
        public string SystemDiskKind { get; set; }
        public double MemoryUsedPct { get; set; } = AppInfo.Unknown;
        public List<DriveSpace> Drives { get; set; } = new List<DriveSpace>();
        public List<string> RecentUpdates { get; set; } = new List<string>();
        public double UptimeDays { get; set; } = AppInfo.Unknown;
        public int StartupCount { get; set; } = AppInfo.Unknown;
    }

    public class DriveSpace
    {
        public string Letter { get; set; }
        public long TotalBytes { get; set; }
        public long FreeBytes { get; set; }
    }

    /// <summary>
    /// The ulong error counters start at 0. LifeUsedPct, SparePct and SpareThreshold start at
    /// AppInfo.Unknown, so an unreported percentage is not taken as 0.
    /// </summary>
    public class DiskHealthInfo
    {
        public string Letters { get; set; }
        public string Model { get; set; }
        public bool ReadOk { get; set; }
        public ulong MediaErrors { get; set; }
        public ulong Reallocated { get; set; }
        public bool PredictFailure { get; set; }
        public bool CriticalWarning { get; set; }
        public ulong Pending { get; set; }
        public ulong Uncorrectable { get; set; }
        public ulong CrcErrors { get; set; }
        public bool HasRealloc { get; set; }
        public bool HasMedia { get; set; }
        public int LifeUsedPct { get; set; } = AppInfo.Unknown;
        public int SparePct { get; set; } = AppInfo.Unknown;
        public int SpareThreshold { get; set; } = AppInfo.Unknown;
    }

    /// <summary>
    /// All values start null, including Macs, which has no initializer.
    /// </summary>
    public class Fingerprint
    {
        public string BoardUuid { get; set; }
        public string BoardSerial { get; set; }
        public List<string> Macs { get; set; }
        public string MachineGuid { get; set; }
        public string SystemDiskSerial { get; set; }
        public string ActiveMac { get; set; }
    }

    /// <summary>
    /// ExeExists, Signed and SignatureValid default to false, so an entry whose file was never
    /// checked reads as missing and unsigned.
    /// </summary>
    public class StartupEntry
    {
        public string Location { get; set; }
        public string Hive { get; set; }
        public string KeyPath { get; set; }
        public bool Wow32 { get; set; }
        public string Name { get; set; }
        public string Command { get; set; }
        public string FilePath { get; set; }
        public string ExePath { get; set; }
        public bool ExeExists { get; set; }
        public bool Signed { get; set; }
        public bool SignatureValid { get; set; }
        public string Publisher { get; set; }
        public bool DisabledByUser { get; set; }
        public bool OnNetworkPath { get; set; }
    }

    public class ScheduledTaskInfo
    {
        public string Path { get; set; }
        public bool Enabled { get; set; }
        public string Command { get; set; }
        public string Arguments { get; set; }
        public string Author { get; set; }
    }

    /// <summary>
    /// InstallDate and Version are kept as strings and are not parsed.
    /// </summary>
    public class InstalledProgram
    {
        public string Name { get; set; }
        public string Publisher { get; set; }
        public string InstallDate { get; set; }
        public string Version { get; set; }
        public string UninstallString { get; set; }
        public string QuietUninstallString { get; set; }
        public string RegistryKey { get; set; }
    }

    /// <summary>
    /// FromPolicy and FromStore are separate flags, and both are false by default.
    /// </summary>
    public class BrowserExtension
    {
        public string Browser { get; set; }
        public string Profile { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public bool FromPolicy { get; set; }
        public bool FromStore { get; set; }
        public bool Disabled { get; set; }
        public int Location { get; set; }
    }

    /// <summary>
    /// StartupUrls starts empty, so a profile with no start pages has an empty list rather than
    /// null.
    /// </summary>
    public class BrowserHome
    {
        public string Browser { get; set; }
        public string Profile { get; set; }
        public string HomePage { get; set; }
        public string SearchUrl { get; set; }
        public List<string> StartupUrls { get; set; } = new List<string>();
    }

    /// <summary>
    /// ExtraDangerNames and DefenderThreats have no initializer and stay null until set, while the
    /// other lists start empty.
    /// </summary>
    public class AdwareInputs
    {
        public List<string> ExtraDangerNames { get; set; }
        public List<DefenderThreat> DefenderThreats { get; set; }
        public List<StartupEntry> Startup { get; set; } = new List<StartupEntry>();
        public List<ScheduledTaskInfo> Tasks { get; set; } = new List<ScheduledTaskInfo>();
        public List<InstalledProgram> Programs { get; set; } = new List<InstalledProgram>();
        public List<BrowserExtension> Extensions { get; set; } = new List<BrowserExtension>();
        public List<BrowserHome> Homes { get; set; } = new List<BrowserHome>();
    }

    public class DefenderThreat
    {
        public string ThreatId { get; set; }
        public string Name { get; set; }
        public List<string> Files { get; set; }
        /// <summary>
        /// Null when no detection time is known; Active defaults to false.
        /// </summary>
        public DateTime? DetectedUtc { get; set; }
        public bool Active { get; set; }
    }

    /// <summary>
    /// Every field starts unknown: null for the switches and the OneDrive folders (empty = none),
    /// -1 for RestorePoints until the restore points are read.
    /// </summary>
    public class BackupStatus
    {
        /// <summary>
        /// RestorePolicyOff and RestoreNeedsAdmin are plain bools that default to false, unlike the
        /// nullable switches.
        /// </summary>
        public bool? RestoreOn { get; set; }
        public bool RestorePolicyOff { get; set; }
        public bool RestoreNeedsAdmin { get; set; }
        public int RestorePoints { get; set; } = AppInfo.Unknown;
        public DateTime? RestoreLastUtc { get; set; }
        public bool? FileHistoryOn { get; set; }
        public DateTime? FileHistoryLastUtc { get; set; }
        public bool? OneDriveSignedIn { get; set; }
        public List<string> OneDriveFolders { get; set; }
    }

    /// <summary>
    /// Bytes stays -1 until the folder is counted.
    /// </summary>
    public class SpaceItem
    {
        public string Kind { get; set; }
        public long Bytes { get; set; } = AppInfo.Unknown;
        public bool Partial { get; set; }
        public bool Cleanable { get; set; }
        public bool NeedsAdmin { get; set; }
        public string InsideOf { get; set; }
    }

    /// <summary>
    /// OldDownloads and OldInstallers stay null when there is no Downloads folder.
    /// </summary>
    public class SpaceUse
    {
        public List<SpaceItem> Items { get; set; } = new List<SpaceItem>();
        /// <summary>
        /// The byte totals beside these counts start at 0 even while the counts stay null, so check
        /// the count before trusting its total.
        /// </summary>
        public int? OldDownloads { get; set; }
        public long OldDownloadsBytes { get; set; }
        public int? OldInstallers { get; set; }
        public long OldInstallersBytes { get; set; }
    }

    /// <summary>
    /// A fix chosen for a finding, with the text shown for it; Reversible defaults to false.
    /// </summary>
    public class PlannedFix
    {
        public Finding Finding { get; set; }
        public string Label { get; set; }
        public bool Reversible { get; set; }
        public string Warning { get; set; }
    }

    /// <summary>
    /// One executable with a Connections count and the signature state of its file.
    /// </summary>
    public class ConnectionInfo
    {
        public string ExeName { get; set; }
        public string ExePath { get; set; }
        public int Connections { get; set; }
        public bool Signed { get; set; }
        public bool SignatureValid { get; set; }
        public string Publisher { get; set; }
    }

    /// <summary>
    /// Disks and Drives start empty. The record lists stay null and BugChecks30d -1 until their
    /// logs are read, so "could not read" differs from "read and found nothing".
    /// </summary>
    public class HealthInputs
    {
        /// <summary>
        /// Each Capped flag pairs with the list of the same stem and defaults to false;
        /// DumpsNeedAdmin is likewise false until set.
        /// </summary>
        public List<DiskHealthInfo> Disks { get; set; } = new List<DiskHealthInfo>();
        public List<DriveSpace> Drives { get; set; } = new List<DriveSpace>();
        public int BugChecks30d { get; set; } = AppInfo.Unknown;
        public List<Parse.BugCheckRecord> BugCheckRecords { get; set; }
        public bool BugChecksCapped { get; set; }
        public List<Parse.DumpCulprit> DumpCulprits { get; set; }
        public bool DumpsNeedAdmin { get; set; }
        public List<Parse.AppFailRecord> AppFails { get; set; }
        public bool AppFailsCapped { get; set; }
        public List<Parse.HardwareErrorRecord> HardwareErrors { get; set; }
        public bool HardwareErrorsCapped { get; set; }
        public List<Parse.PowerLossRecord> PowerLosses { get; set; }
        public bool PowerLossesCapped { get; set; }
    }

    /// <summary>
    /// One sampling moment. DiskBusyPct is null when it is not set, and Procs starts as an empty
    /// list of named tuples.
    /// </summary>
    public class PerfSample
    {
        public double CpuPct { get; set; }
        public double MemPct { get; set; }
        public double? DiskBusyPct { get; set; }
        public List<(string Name, double CpuPct, double MemMb, double DiskKbps)> Procs { get; set; }
            = new List<(string Name, double CpuPct, double MemMb, double DiskKbps)>();
    }

    /// <summary>
    /// Average and maximum for one process over a sampling run, in percent, megabytes and kilobytes
    /// per second.
    /// </summary>
    public class PerfTop
    {
        public string Name { get; set; }
        public double AvgPct { get; set; }
        public double MaxPct { get; set; }
        public double AvgMb { get; set; }
        public double MaxMb { get; set; }
        public double AvgKbps { get; set; }
        public double MaxKbps { get; set; }
    }

    public class PerfSummary
    {
        public double Seconds { get; set; }
        public double CpuAvgPct { get; set; }
        public double CpuMaxPct { get; set; }
        public double MemAvgPct { get; set; }
        /// <summary>
        /// Nullable like PerfSample.DiskBusyPct. The Top lists have no initializer and stay null
        /// until set.
        /// </summary>
        public double? DiskBusyAvgPct { get; set; }
        public List<PerfTop> TopCpu { get; set; }
        public List<PerfTop> TopMemory { get; set; }
        public List<PerfTop> TopDisk { get; set; }
    }

    /// <summary>
    /// StuckJobs is -1 when the queue could not be read.
    /// </summary>
    public class PrinterInfo
    {
        public string Name { get; set; }
        public string Driver { get; set; }
        public string Port { get; set; }
        public bool IsDefault { get; set; }
        public bool IsShared { get; set; }
        public string ShareName { get; set; }
        public int Jobs { get; set; }
        /// <summary>
        /// Unlike StuckJobs, Jobs has no unknown marker and starts at 0.
        /// </summary>
        public int StuckJobs { get; set; } = AppInfo.Unknown;
    }

    /// <summary>
    /// PresentUsbPorts is null when the ports could not be read and empty when none is plugged in;
    /// ProblemDevices holds "name|PNPDeviceID".
    /// </summary>
    public class PrinterInputs
    {
        public List<PrinterInfo> Printers { get; set; } = new List<PrinterInfo>();
        public List<string> PresentUsbPorts { get; set; }
        /// <summary>
        /// SpoolerRunning and UsbReconnects7d stay null until set; Printers starts empty.
        /// </summary>
        public bool? SpoolerRunning { get; set; }
        public int? UsbReconnects7d { get; set; }
        public List<string> ProblemDevices { get; set; }
    }

    /// <summary>
    /// When Dhcp is true, JudgeDns offers an automatic reset. StaticServers may be null, which
    /// JudgeDns treats as no servers.
    /// </summary>
    public class AdapterDns
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool Dhcp { get; set; }
        public List<string> StaticServers { get; set; }
    }

    public class ProxySetting
    {
        /// <summary>
        /// Server counts only while Enabled is true; AutoConfigUrl is judged whether or not Enabled
        /// is set.
        /// </summary>
        public bool Enabled { get; set; }
        public string Server { get; set; }
        public string AutoConfigUrl { get; set; }
    }

    public class BrowserPolicy
    {
        public string Browser { get; set; }
        /// <summary>
        /// A policy is judged only if this passes FixHelp.IsHive. It is upper-cased for the
        /// finding's Id and Data, and "HKLM" selects the all-users wording.
        /// </summary>
        public string Hive { get; set; }
        /// <summary>
        /// Keyed by policy value name; the judge looks only at the names in
        /// TamperRules.PolicyTriggers.
        /// </summary>
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
        public List<string> StartupUrls { get; set; } = new List<string>();
    }

    /// <summary>
    /// Each part stays null until its step reads it.
    /// </summary>
    public class TamperInputs
    {
        public List<AdapterDns> Adapters { get; set; }
        /// <summary>
        /// Raw bytes of the hosts file, decoded by HostsFile.Parse inside the judge.
        /// </summary>
        public byte[] Hosts { get; set; }
        public ProxySetting Proxy { get; set; }
        public List<BrowserPolicy> Policies { get; set; }
    }
}
