/*
 * Tests that run Scan.Run over hand-planted collect steps and also call single judges directly.
 * PlantStep implements ICollectStep by handing the shared ScanContext to a lambda, so a test fills
 * the Adware, Tamper, Printer, Health, Space, Backup and Connections parts itself, and Scan.Run
 * then turns those facts into Findings. Prn and Ports build printer inputs with one driver name
 * and a running spooler, so each test states only the ports that matter. The remaining tests check
 * the helpers the judges lean on: size text, screen lookup, security-module names and ad-name
 * parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PCSolver.Core;
using Xunit;

namespace PCSolver.Tests
{
    public class ScanJudgeTests
    {
        /// <summary>
        /// One shared driver name. Copies are told apart by name and driver, so an equal driver
        /// marks a copy and a different driver marks a printer of its own.
        /// </summary>
        const string Drv = "Generic / Text Only";
        /// <summary>
        /// A binary gigabyte, 2^30 bytes; SpaceJudge.Size prints in the same units, so 3 * GB / 2
        /// reads as 1.5GB.
        /// </summary>
        const long GB = 1L << 30;

        /// <summary>
        /// A collect step that reads nothing: Run passes the scan's context to the given lambda, so
        /// a test can plant exactly the facts the judges will see.
        /// </summary>
        sealed class PlantStep : ICollectStep
        {
            readonly Action<ScanContext> _plant;
            public PlantStep(string name, Action<ScanContext> plant) { Name = name; _plant = plant; }
            public string Name { get; }
            public void Run(ScanContext ctx) => _plant(ctx);
        }

        /// <summary>
        /// A printer on the given port with no stuck jobs; only the port and, when given, the
        /// driver vary between tests.
        /// </summary>
        static PrinterInfo Prn(string name, string port, string driver = Drv) =>
            new PrinterInfo { Name = name, Driver = driver, Port = port, StuckJobs = 0 };

        /// <summary>
        /// Printer inputs whose present USB ports are exactly the given names, in the given order,
        /// with the spooler running. With no arguments the list is empty, meaning read but nothing
        /// plugged in, which is not the same as a null list.
        /// </summary>
        static PrinterInputs Ports(params string[] present) =>
            new PrinterInputs { PresentUsbPorts = present.ToList(), SpoolerRunning = true };

        [Fact]
        public void ScanRunsTheSevenDefaultJudgesOverCollectedFacts()
        {
            // The three planted steps together supply input to all seven default judges.
            var steps = new ICollectStep[]
            {
                new PlantStep("시작 프로그램", c =>
                {
                    // Both Run entries carry the same embedded danger name; the second also holds
                    // a protected security-module name, so only the first should become a Danger
                    // row.
                    foreach (var name in new[] { "Wajam Helper", "TouchEn nxKey Wajam" })
                        c.Adware.Startup.Add(new StartupEntry { Location = "HKCU Run", Hive = "HKCU", KeyPath = @"Software\Run", Name = name, Command = @"C:\x\a.exe" });
                    // An enabled proxy pointing at a bare address and port is expected to raise
                    // the row with id proxy.
                    c.Tamper.Proxy = new ProxySetting { Enabled = true, Server = "45.12.3.4:8080" };
                }),
                new PlantStep("프린터 목록", c =>
                {
                    // The printer sits on USB001 while only USB002 is present, so its port row
                    // names USB002 as the target in Data["to"].
                    c.Printer.Printers.Add(Prn("사무실", "USB001"));
                    c.Printer.PresentUsbPorts = new List<string> { "USB002" };
                    c.Printer.SpoolerRunning = true;
                }),
                new PlantStep("디스크", c =>
                {
                    // 3 GiB free of 256 GiB gives the health:free:C: row; because the same drive
                    // is short, the space row further down is Caution.
                    c.Health.Drives.Add(new DriveSpace { Letter = "C:", TotalBytes = 256 * GB, FreeBytes = 3 * GB });
                    c.Space = new SpaceUse { Items = { new SpaceItem { Kind = "휴지통", Bytes = 5 * GB, Cleanable = true } } };
                    // Restore off produces the backup:status row.
                    c.Backup = new BackupStatus { RestoreOn = false };
                    c.Connections = new List<ConnectionInfo> { new ConnectionInfo { ExeName = "a.exe", ExePath = @"C:\a.exe", Connections = 2, Signed = true } };
                }),
            };
            var r = Scan.Run(steps, null, CancellationToken.None);

            Assert.Empty(r.CollectorErrors);   // every judge ran, none "판정하지 못함"
            var ids = r.Findings.Select(f => f.Id).ToList();
            // Embedded danger name → startup row; the security module with the same name is spared.
            Assert.Single(r.Findings, f => f.FixKind == "run-entry-off" && f.Severity == Severity.Danger);
            Assert.Contains("proxy", ids);
            // A PAC address is judged by its host, not by a value in its query.
            var pac = new TamperInputs { Proxy = new ProxySetting { AutoConfigUrl = "http://pac.example.com/proxy.pac?v=1" } };
            // TamperJudge is called directly on TamperInputs and must return exactly one row,
            // whose Detail names ad programs as a possible source.
            Assert.Contains("광고 프로그램이", TamperJudge.Judge(pac).Single().Detail);
            // The port row's id is prn-port: followed by the printer name.
            Assert.Equal("USB002", r.Findings.Single(f => f.Id == "prn-port:사무실").Data["to"]);
            Assert.Contains("health:free:C:", ids);
            Assert.Contains("backup:status", ids);
            // 5 GiB of cleanable recycle-bin space on a short drive gives Caution.
            Assert.Equal(Severity.Caution, r.Findings.Single(f => f.Id == "space:use").Severity);
            Assert.Contains("net:connections", ids);
        }

        [Fact]
        public void WinScreensFindsTheScreensACustomerNamesInOrder()
        {
            // At least ten screens are known. The expected keys follow the order in which the
            // sentence names device manager, printers and apps.
            Assert.True(WinScreens.All.Count >= 10);
            var keys = WinScreens.Find("장치관리자에 노란 느낌표가 있고 프린터가 안 돼요. 설정 → 앱 에서도 못 찾겠어요").Select(s => s.Key).ToList();
            Assert.Equal(new[] { "devices", "printers", "apps" }, keys);
            // A complaint that names no screen gives an empty sequence, not null.
            Assert.Empty(WinScreens.Find("그냥 느려요"));
        }

        [Fact]
        public void PrinterJudgeLeavesTheChoiceWhenTheTargetIsNotClear()
        {
            // Two dead printers, one free port: neither gets a target, both get it as a candidate.
            var two = Ports("USB005");
            two.Printers.AddRange(new[] { Prn("가", "USB001"), Prn("나", "USB002", "Other") });
            // Only the printer-port rows are counted; each dead printer gets one.
            var rows = PrinterJudge.Judge(two).Where(f => f.FixKind == "printer-port").ToList();
            Assert.Equal(2, rows.Count);
            // NeedsChoice must be true: the single free port is offered as a candidate, not set as
            // a target, because two printers compete for it.
            Assert.All(rows, f => Assert.True(ConfirmFixModel.NeedsChoice(f) && f.Data["candidates"] == "USB005"));

            // One dead printer, two free ports: the user picks.
            var one = Ports("USB004", "USB003");
            one.Printers.Add(Prn("가", "USB001"));
            // Candidates keep the order of PresentUsbPorts and are comma-joined without spaces:
            // USB004,USB003.
            Assert.Equal("USB004,USB003", PrinterJudge.Judge(one).Single(f => f.FixKind == "printer-port").Data["candidates"]);

            // Nothing plugged in: power/cable advice only; ports unread: no port row and no copy to delete.
            var none = Ports();
            // The second name is the first with a copy suffix, the case in which a copy-delete row
            // could arise.
            none.Printers.AddRange(new[] { Prn("가", "USB001"), Prn("가 (사본 1)", "USB002") });
            var advice = PrinterJudge.Judge(none).Single(f => f.Id.StartsWith("prn-port:", StringComparison.Ordinal));
            // With an empty port list the row carries no FixKind and gives power and cable advice
            // instead.
            Assert.True(advice.FixKind == null && advice.Severity == Severity.Caution && advice.Title.Contains("전원·케이블"));
            // Null means the ports were not read; the judge then gives neither a port row nor a
            // copy-delete row.
            none.PresentUsbPorts = null;
            Assert.DoesNotContain(PrinterJudge.Judge(none),
                f => f.Id.StartsWith("prn-port:", StringComparison.Ordinal) || f.FixKind == "printer-copy-delete");
        }

        [Fact]
        public void PrinterJudgeTellsCopiesByNameAndDriverAndCarriesTheirFlags()
        {
            var p = Ports("USB002");
            // The first printer's copy sits on the live port USB002 and is default and shared; the
            // second pair shares a port but not a driver.
            p.Printers.AddRange(new[]
            {
                Prn("HP", "USB001"),
                new PrinterInfo { Name = "HP (Copy 1)", Driver = Drv, Port = "USB002", IsDefault = true, IsShared = true },
                Prn("Canon", "IP_10.0.0.9"), Prn("Canon (사본 1)", "IP_10.0.0.9", "Other driver"),
            });
            var rows = PrinterJudge.Judge(p);
            var copy = rows.Single(f => f.FixKind == "printer-copy-delete");   // the other-driver "사본" is a printer of its own
            Assert.Equal("HP (Copy 1)", copy.Data["printer"]);
            // The flags are carried as strings, each "true" here.
            Assert.True(copy.Data["liveCopy"] == "true" && copy.Data["isDefault"] == "true" && copy.Data["isShared"] == "true");
            // FixPlan turns the three flags into one warning whose three parts are joined by '/'.
            Assert.Equal(3, FixPlan.Build(new[] { copy }).Single().Warning.Split('/').Length);
            var port = rows.Single(f => f.Id == "prn-port:HP");
            // The original's port row points at the copy's port and names the live copy.
            Assert.True(port.Data["to"] == "USB002" && port.Data["liveCopy"] == "HP (Copy 1)");
        }

        [Fact]
        public void PrinterJudgeSpoolAndDeviceRows()
        {
            // A problem device written as name|id is keyed by the id after the bar; one without a
            // bar is keyed by its whole text, as the ids asserted below show.
            var p = new PrinterInputs { SpoolerRunning = true, ProblemDevices = new List<string> { "USB 인쇄 지원|USB\\VID_1", "이름만" } };
            // Job counts of 2 and -1 go into the spool row's total.
            p.Printers.AddRange(new[] { new PrinterInfo { Name = "가", Port = "IP_1", StuckJobs = 2 }, new PrinterInfo { Name = "나", Port = "IP_2", StuckJobs = -1 } });
            var rows = PrinterJudge.Judge(p);
            var spool = rows.Single(f => f.Id == "spool");
            Assert.True(spool.Severity == Severity.Caution && spool.FixKind == "spool-clear" && spool.Title.Contains("2건"));   // unknown (-1) adds nothing
            Assert.Equal(new[] { "prn-device:USB\\VID_1", "prn-device:이름만" }, rows.Where(f => f.Id.StartsWith("prn-device:")).Select(f => f.Id));

            p.SpoolerRunning = false;
            // A stopped spooler raises the spool row to Danger.
            Assert.Equal(Severity.Danger, PrinterJudge.Judge(p).Single(f => f.Id == "spool").Severity);
        }

        [Fact]
        public void SpaceJudgeUsesTheHealthLimitsAndSizesInBinaryUnits()
        {
            var use = new SpaceUse { Items = { new SpaceItem { Kind = "문서", Bytes = 40 * GB } } };
            // 50 GB of 1 TB is under 10 %: short although over 10 GB.
            var big = SpaceJudge.Judge(use, new List<DriveSpace> { new DriveSpace { Letter = "C:", TotalBytes = 1000 * GB, FreeBytes = 50 * GB } }).Single();
            Assert.Equal(Severity.Caution, big.Severity);
            // Another drive's shortage, or no drive at all, is not this row's concern.
            Assert.Equal(Severity.Ok, SpaceJudge.Judge(use, new List<DriveSpace> { new DriveSpace { Letter = "D:", TotalBytes = 100 * GB, FreeBytes = 1 } }).Single().Severity);
            // Null drives still give one Ok row for the use; a null use gives no rows at all.
            Assert.Equal(Severity.Ok, SpaceJudge.Judge(use, null).Single().Severity);
            Assert.Empty(SpaceJudge.Judge(null, null));
            // Size uses binary units and drops a zero fraction: 5 GiB is 5GB, 1.5 GiB is 1.5GB,
            // 300 MiB is 300MB, 0 is 0B, and a negative count gives the unknown text.
            Assert.Equal(new[] { "5GB", "1.5GB", "300MB", "0B", "모름" },
                new[] { 5 * GB, 3 * GB / 2, 300L << 20, 0, -1 }.Select(SpaceJudge.Size));
        }

        [Fact]
        public void PerfJudgeRowsAndAttach()
        {
            // Memory at 92 % with CPU at 20 % over 60 seconds should give one memory row; a null
            // disk value means unknown.
            var p = new PerfSummary { Seconds = 60, CpuAvgPct = 20, MemAvgPct = 92, DiskBusyAvgPct = null,
                TopMemory = new List<PerfTop> { new PerfTop { Name = "크롬", AvgMb = 3000 } } };
            var r = new ScanResult();
            // Attach stores the summary on the result and appends its rows to Findings.
            PerfJudge.Attach(r, p);
            Assert.Same(p, r.Perf);
            var mem = r.Findings.Single();   // unknown disk (null) is no row
            // The memory row names the top memory user and offers no repair.
            Assert.True(mem.Id == "perf:mem" && mem.Title.Contains("크롬") && mem.FixKind == null);
            // 95 % disk busy is expected to add a perf:disk row.
            p.DiskBusyAvgPct = 95;
            Assert.Contains(PerfJudge.Judge(p), f => f.Id == "perf:disk");

            var none = new ScanResult();
            PerfJudge.Attach(none, null);
            // Attaching null leaves Perf null and adds no rows.
            Assert.True(none.Perf == null && none.Findings.Count == 0);
        }

        [Fact]
        public void SecurityWordsAndServerNames()
        {
            // IsProtected returns the matched module key in lowercase; case and spaces in the name
            // are ignored, and null or empty fields are skipped.
            Assert.Equal("touchen", SecurityModules.IsProtected(null, "", "Touch En Key"));   // spaces do not hide a module
            // An ordinary ad name matches no module and gives null.
            Assert.Null(SecurityModules.IsProtected("예시광고", null));
            // Parse trims each name, drops empty and null entries, and keeps their order.
            Assert.Equal(new[] { "가나다", "예시 광고" }, AdNamesList.Parse("{\"names\":[\" 가나다 \",\"\",null,\"예시 광고\"]}"));
            // A JSON object without names gives an empty list.
            Assert.Empty(AdNamesList.Parse("{}"));
            Assert.True(AdNamesList.IsAcceptable("예시광고"));
            // A name with a space is not acceptable, and a security-module name is refused as
            // well.
            Assert.False(AdNamesList.IsAcceptable("a b"));
            Assert.False(AdNamesList.IsAcceptable("IPinside LWS Agent"));
        }

        [Fact]
        public void AdwareJudgeSkipsBundledExtensionsAndNamesOtherInstallers()
        {
            // LoadEmbedded reads the rule set that ships with the program; each extension's
            // Location is one of the ExtensionLocation constants.
            var rules = AdwareRules.LoadEmbedded();
            BrowserExtension Ext(int loc) => new BrowserExtension { Browser = "Chrome", Profile = "Default", Id = "abc" + loc, Name = "확장", Location = loc };
            // Two extensions come from bundled component locations and one was installed by an
            // outside program through preferences.
            var input = new AdwareInputs { Extensions = { Ext(ExtensionLocation.Component), Ext(ExtensionLocation.ExternalComponent), Ext(ExtensionLocation.ExternalPrefDownload) } };
            var rows = AdwareJudge.Judge(input, rules).Where(f => f.FixKind == "ext-block").ToList();
            // Both component locations are skipped, so only the outside install gets a block row,
            // and its detail says another program installed it.
            Assert.Single(rows);
            Assert.Contains("다른 프로그램이 설치함", rows[0].Detail);
        }
    }
}
