using System;
using System.Collections.Generic;
using System.Threading;

namespace PCSolver.Core
{
    /// <summary>
    /// Id must stay stable across scans for the same problem. Data carries what the fix identified
    /// by FixKind needs.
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
        /// Always initialised, so judges can write keys without a null check.
        /// </summary>
        public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
    }

    public class ScanResult
    {
        public string ScanId { get; set; }
        public DateTimeOffset AtKst { get; set; }
        public bool IsAdmin { get; set; }
        public string AppVersion { get; set; }
        public bool OtherAccount { get; set; }
        public bool IsRecheck { get; set; }
        public PerfSummary Perf { get; set; }
        public List<Parse.AppFailDetail> AppFailDetails { get; set; }
        public List<Parse.RecentChange> RecentChanges { get; set; }
        public bool RecentChangesCapped { get; set; }
        public List<string> RecentChangesMissing { get; set; }
        public SystemSummary System { get; set; } = new SystemSummary();
        public Fingerprint Fingerprint { get; set; } = new Fingerprint();
        public List<Finding> Findings { get; set; } = new List<Finding>();
        public List<string> CollectorErrors { get; set; } = new List<string>();
        public List<Category> UnreadCategories { get; set; } = new List<Category>();
    }

    public class ScanContext
    {
        public BackupStatus Backup { get; set; }
        public SpaceUse Space { get; set; }
        public List<ConnectionInfo> Connections { get; set; }
        public CancellationToken Cancel { get; set; }
        public ScanResult Result { get; set; } = new ScanResult();
        public AdwareInputs Adware { get; set; } = new AdwareInputs();
        public PrinterInputs Printer { get; set; } = new PrinterInputs();
        public HealthInputs Health { get; set; } = new HealthInputs();
        public TamperInputs Tamper { get; set; } = new TamperInputs();
    }

    public class SystemSummary
    {
        public string WindowsName { get; set; }
        public string WindowsBuild { get; set; }
        public string Model { get; set; }
        public string Cpu { get; set; }
        public long MemoryBytes { get; set; }
        public string SystemDiskKind { get; set; }
        /// <summary>
        /// -1 means the value was not read; this also applies to the other -1 defaults below.
        /// </summary>
        public double MemoryUsedPct { get; set; } = -1d;
        public List<DriveSpace> Drives { get; set; } = new List<DriveSpace>();
        public List<string> RecentUpdates { get; set; } = new List<string>();
        public double UptimeDays { get; set; } = -1d;
        public int StartupCount { get; set; } = -1;
    }

    public class DriveSpace
    {
        public string Letter { get; set; }
        public long TotalBytes { get; set; }
        public long FreeBytes { get; set; }
    }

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
        /// <summary>
        /// -1 means the drive did not report the value; 0 is a real reading.
        /// </summary>
        public int LifeUsedPct { get; set; } = -1;
        public int SparePct { get; set; } = -1;
        public int SpareThreshold { get; set; } = -1;
    }

    public class Fingerprint
    {
        public string BoardUuid { get; set; }
        public string BoardSerial { get; set; }
        public List<string> Macs { get; set; }
        public string MachineGuid { get; set; }
        public string SystemDiskSerial { get; set; }
        public string ActiveMac { get; set; }
    }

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

    public class BrowserExtension
    {
        public string Browser { get; set; }
        public string Profile { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public bool FromPolicy { get; set; }
        public bool FromStore { get; set; }
        /// <summary>
        /// Location is kept as the raw number read from the browser profile.
        /// </summary>
        public bool Disabled { get; set; }
        public int Location { get; set; }
    }

    public class BrowserHome
    {
        public string Browser { get; set; }
        public string Profile { get; set; }
        public string HomePage { get; set; }
        public string SearchUrl { get; set; }
        public List<string> StartupUrls { get; set; } = new List<string>();
    }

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
}
