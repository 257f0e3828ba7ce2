/*
 * Drives the fixers end to end against MemoryOps, an in-memory model of the PC, with its own
 * temporary UndoStore folder. World builds a tampered state, Judge turns it into tamper findings,
 * and FixPlan.Build orders them before FixRunner applies each fixer, rescans to verify it and
 * stores an undo record. Snapshot serialises the model with sorted keys, so the state before
 * fixing can be compared string for string after undoing. The other tests inject failures,
 * cancellation, later edits and missing fixers to check that the runner reports failure rather
 * than throwing and leaves alone anything it did not change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using PCSolver.Core;
using Xunit;

namespace PCSolver.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder and store,
    /// deleted again in Dispose.
    /// </summary>
    public class FixTests : IDisposable
    {
        /// <summary>
        /// Fixed SID handed to the fixers so that no real account lookup is needed.
        /// </summary>
        const string Sid = "S-1-5-21-1-2-3-1001";
        const string Nic = "{0E0E0E0E-1111-2222-3333-444444444444}";
        const string InetKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        const string Chrome = @"SOFTWARE\Policies\Google\Chrome";
        /// <summary>
        /// The first printer sits on a dead port; the second is its copy on the live port, which
        /// the port fix moves to.
        /// </summary>
        const string Printer = "사무실 프린터", Copy = "사무실 프린터 (사본 1)";

        readonly string _dir = Path.Combine(Path.GetTempPath(), "pcsolver-fixtests-" + Guid.NewGuid().ToString("N"));
        readonly UndoStore _store;

        public FixTests()
        {
            Directory.CreateDirectory(_dir);
            _store = new UndoStore(_dir);
        }

        public void Dispose() { Directory.Delete(_dir, true); }

        /// <summary>A PC whose DNS, hosts, proxy and browser policy were tampered with, and whose printer sits on a dead USB port.</summary>
        static MemoryOps World()
        {
            var ops = new MemoryOps();
            ops.Adapters.Add(new AdapterDns { Id = Nic, Name = "랜카드", Dhcp = true, StaticServers = new List<string> { "45.77.1.2" } });
            ops.Hosts = HostsFile.Encode("127.0.0.1 localhost\r\n45.12.3.4 www.naver.com\r\n");
            // The proxy switch is a DWORD and the server a string, matching the two reads in
            // Judge.
            ops.RegistryDwords[MemoryOps.RegKey("HKCU", InetKey, "ProxyEnable", false)] = 1;
            ops.Registry[MemoryOps.RegKey("HKCU", InetKey, "ProxyServer", false)] = "45.1.1.1:8080";
            ops.Registry[MemoryOps.RegKey("HKLM", Chrome, "HomepageLocation", false)] = "http://start.example.com";
            foreach (var (name, port) in new[] { (Printer, "USB001"), (Copy, "USB002") })
                ops.Printers[name] = new MemoryOps.MemPrinter { Driver = "Generic / Text Only", Port = port, PrintProcessor = "winprint", Datatype = "RAW" };
            // The spooler runs and holds three spool files, so spool-clear has work to do and the
            // tests can check the service runs again afterwards.
            ops.Services["Spooler"] = true;
            ops.SpoolFiles = 3;
            return ops;
        }

        /// <summary>
        /// Rebuilds the tamper inputs from the current model on each call, so it also serves as the
        /// rescan that verifies fixes; the homepage is added only while present, so after
        /// policy-remove the policy is empty.
        /// </summary>
        static List<Finding> Judge(MemoryOps ops)
        {
            var policy = new BrowserPolicy { Browser = "크롬", Hive = "HKLM" };
            var home = ops.GetRegistryString("HKLM", Chrome, "HomepageLocation", false);
            if (home != null) policy.Values["HomepageLocation"] = home;
            return TamperJudge.Judge(new TamperInputs
            {
                Adapters = ops.ListAdapterDns(),
                Hosts = ops.ReadHostsFile(),
                Proxy = new ProxySetting
                {
                    Enabled = ops.GetRegistryDword("HKCU", InetKey, "ProxyEnable", false) == 1,
                    Server = ops.GetRegistryString("HKCU", InetKey, "ProxyServer", false)
                },
                Policies = new List<BrowserPolicy> { policy }
            });
        }

        /// <summary>The printer rows as PrinterJudge writes them (Data keys printer, to, liveCopy).</summary>
        static List<Finding> PrinterRows() => new List<Finding>
        {
            Row("prn-port:" + Printer, "printer-port", ("printer", Printer), ("to", "USB002"), ("liveCopy", Copy)),
            Row("prn-copy:" + Copy, "printer-copy-delete", ("printer", Copy), ("liveCopy", "true")),
            Row("spool", "spool-clear")
        };

        static Finding Row(string id, string kind, params (string, string)[] data)
        {
            // Title is just the id, and the category is Printer even for the non-printer kinds
            // used later.
            var f = new Finding { Id = id, Category = Category.Printer, Title = id, FixKind = kind };
            foreach (var (k, v) in data) f.Data[k] = v;
            return f;
        }

        /// <summary>
        /// Dictionaries are copied into ordinal sorted ones, so a different insertion order after
        /// undo does not change the JSON.
        /// </summary>
        static string Snapshot(MemoryOps o) => JsonConvert.SerializeObject(new object[]
        {
            Sorted(o.Registry), Sorted(o.RegistryDwords), Sorted(o.RegistryBytes), Sorted(o.Printers),
            o.Adapters, o.Hosts, Sorted(o.Services)
        });

        static SortedDictionary<string, T> Sorted<T>(Dictionary<string, T> d) => new SortedDictionary<string, T>(d, StringComparer.Ordinal);

        /// <summary>
        /// Without a fixer map, every fixer from Fixers.All is used; the rescan delegate decides
        /// what verification sees.
        /// </summary>
        FixRunner Runner(MemoryOps ops, Func<IEnumerable<Finding>> rescan, IReadOnlyDictionary<string, IFixer> fixers = null)
            => new FixRunner(ops, _store, fixers ?? Fixers.All(() => Sid), rescan);

        [Fact]
        public void FixingEveryFindingThenUndoingEveryRecordPutsThePcBack()
        {
            var ops = World();
            string before = Snapshot(ops);
            var plan = FixPlan.Build(Judge(ops).Concat(PrinterRows()));
            // Four tamper findings (DNS, hosts, proxy, policy) plus the three printer rows give 7.
            Assert.Equal(7, plan.Count);

            var results = Runner(ops, () => Judge(ops)).Run(plan, null, CancellationToken.None);
            // Verified means the rescan no longer shows the finding.
            Assert.All(results, r => Assert.True(r.Ok && r.Verified, r.Message));
            Assert.Empty(Judge(ops));
            Assert.Equal("USB002", ops.Printers[Printer].Port);
            Assert.False(ops.Printers.ContainsKey(Copy));
            Assert.Equal(0, ops.SpoolFiles);
            Assert.True(ops.Services["Spooler"]);

            // Every reversible kind left a record; spool-clear, which cannot be undone, left none.
            var records = _store.List();
            // Ordered ordinally, so the check does not depend on the order the store lists records
            // in.
            Assert.Equal(new[] { "dns-reset", "hosts-clean", "policy-remove", "printer-copy-delete", "printer-port", "proxy-off" },
                records.Select(r => r.FixKind).OrderBy(k => k, StringComparer.Ordinal));

            // A fresh runner, as the undo window makes one, undoes from the stored records alone.
            var undoer = Runner(ops, () => new List<Finding>());
            foreach (var r in records) Assert.True(undoer.Undo(r).Ok, r.FixKind);
            // Equal snapshots show that every undo restored the earlier values, including the
            // deleted printer copy.
            Assert.Equal(before, Snapshot(ops));
            Assert.All(_store.List(), r => Assert.True(r.Undone));
            // A record that has already been undone cannot be undone a second time.
            Assert.False(undoer.Undo(_store.List()[0]).Ok);
        }

        [Fact]
        public void FailingOperationsReportFailureLeaveNoRecordAndRestartTheSpooler()
        {
            var ops = World();
            ops.Fail("SetPrinterPort");
            ops.Fail("DeleteSpoolFiles");
            // Without the copy delete, the port move and spool clear are the two fixes run, and
            // both hit an injected failure.
            var rows = PrinterRows().Where(f => f.FixKind != "printer-copy-delete");
            var results = Runner(ops, PrinterRows).Run(FixPlan.Build(rows), null, CancellationToken.None);

            Assert.All(results, r => Assert.False(r.Ok));
            Assert.Empty(_store.List());
            Assert.Equal("USB001", ops.Printers[Printer].Port);
            // The spooler must be running again even though deleting the spool files failed.
            Assert.True(ops.Services["Spooler"]);
        }

        /// <summary>Presses 멈추기 as the runner announces the next fix, after its own check for a cancel.</summary>
        sealed class CancelOnStart : IProgress<(int, int, string)>
        {
            public readonly CancellationTokenSource Cts = new CancellationTokenSource();
            /// <summary>
            /// Cancels on the first progress report, which the runner sends after its own cancel
            /// check, so the cancel lands inside the fix.
            /// </summary>
            public void Report((int, int, string) value) => Cts.Cancel();
        }

        [Fact]
        public void ACancelWhileTheSpoolerStopsLeavesItRunning()
        {
            var ops = World();
            var cancel = new CancelOnStart();
            var spool = PrinterRows().Where(f => f.FixKind == "spool-clear");
            var result = Runner(ops, PrinterRows).Run(FixPlan.Build(spool), cancel, cancel.Cts.Token).Single();

            Assert.False(result.Ok);
            Assert.Contains("취소", result.Message);
            Assert.True(ops.Services["Spooler"]);
            // Nothing was deleted, and the spooler was left running.
            Assert.Equal(3, ops.SpoolFiles);
        }

        [Fact]
        public void ChangesSinceJudgingOrSinceTheFixAreLeftAlone()
        {
            var ops = World();
            var hosts = Judge(ops).Single(f => f.FixKind == "hosts-clean");
            // The hosts file changes after judging but before the fix, so the fix must refuse to
            // overwrite it.
            ops.Hosts = HostsFile.Encode("1.1.1.1 changed.example\r\n");
            var port = PrinterRows()[0];
            // An empty rescan lets the port move verify, so it leaves the only undo record.
            var results = Runner(ops, () => new List<Finding>()).Run(FixPlan.Build(new[] { hosts, port }), null, CancellationToken.None);

            Assert.False(results.Single(r => r.FindingId == "hosts").Ok);
            Assert.Equal("1.1.1.1 changed.example\r\n", HostsFile.Decode(ops.Hosts));

            // The port was moved; someone then moved it again, so undo must not pull it back.
            var record = _store.List().Single();
            ops.Printers[Printer].Port = "USB005";
            // The current port no longer matches what the fix set, so undo fails and the record
            // stays not undone.
            Assert.False(Runner(ops, () => new List<Finding>()).Undo(record).Ok);
            Assert.Equal("USB005", ops.Printers[Printer].Port);
            Assert.False(_store.List().Single().Undone);
        }

        [Fact]
        public void EveryKindHasAFixerAndAMissingOneIsReportedNotThrown()
        {
            // Reflection collects every constant string in FixKinds, and each must map to a fixer
            // whose Kind equals its key.
            var kinds = typeof(FixKinds).GetFields().Select(f => (string)f.GetRawConstantValue());
            var all = Fixers.All();
            Assert.All(kinds, k => Assert.Equal(k, all[k].Kind));

            var ops = World();
            // Only the adware fixers are supplied, so printer-port has no fixer; the runner must
            // return a failed result, not throw.
            var got = Runner(ops, PrinterRows, Fixers.Adware(() => Sid))
                .Run(FixPlan.Build(PrinterRows().Take(1)), null, CancellationToken.None).Single();
            Assert.False(got.Ok);
            Assert.Contains("방법", got.Message);
            Assert.Equal("USB001", ops.Printers[Printer].Port);
        }

        [Fact]
        public void StayVisibleKindsStaySuccessfulAndAskForAttention()
        {
            var ops = World();
            // The empty value name is the key's default value, which gives the browser path the
            // reset fix launches.
            ops.Registry[MemoryOps.RegKey("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe", "", false)]
                = @"C:\Program Files\Google\Chrome\Application\chrome.exe";
            var ran = new List<string>();
            ops.ProcHandler = (file, args) =>
            {
                // Backslashes become slashes so GetFileName strips the folder on any platform.
                ran.Add(Path.GetFileName(file.Replace('\\', '/')) + " " + args);
                // The scanner tool exits with 2 and everything else with 0; both fixes must still
                // count as successful.
                return new ProcResult { Started = true, ExitCode = file.EndsWith("MpCmdRun.exe") ? 2 : 0 };
            };
            var rows = new List<Finding>
            {
                Row("defender", "defender-scan"),
                Row("home:크롬:Default", "browser-reset-open", ("browser", "크롬"))
            };
            var results = Runner(ops, () => rows).Run(FixPlan.Build(rows), null, CancellationToken.None);

            // The rescan still returns both rows, yet these kinds succeed and ask for attention,
            // without the runner's still-there message.
            Assert.All(results, r => Assert.True(r.Ok && r.NeedsAttention && r.Message != FixRunner.StillThereMessage, r.Message));
            Assert.Contains("chrome.exe chrome://settings/resetProfileSettings", ran);
            Assert.Contains(ran, x => x.StartsWith("MpCmdRun.exe -Scan", StringComparison.Ordinal));
            // Neither kind leaves an undo record.
            Assert.Empty(_store.List());
        }

        [Fact]
        public void AnUninstallerUnderThe64BitProgramFilesRunsFromA32BitProcess()
        {
            // Under Mono "C:\…" is one file name in the current folder; on Windows the test's own folder stands in.
            string pf64 = Path.DirectorySeparatorChar == '\\' ? _dir : @"C:\pcsolver-pf64-" + Guid.NewGuid().ToString("N");
            string exe = pf64 + @"\uninst.exe";
            File.WriteAllText(exe, "");
            try
            {
                // A 32-bit process on 64-bit Windows sees the x86 folder as its Program Files.
                var folders = new SystemFolders { ProgramFiles = @"C:\PF (x86)", ProgramFilesX86 = @"C:\PF (x86)", ProgramFiles64 = pf64 };
                string ran = null;
                var ops = new MemoryOps { ProcHandler = (file, args) => { ran = file + " " + args; return new ProcResult { Started = true }; } };
                var f = Row("prog:x", "uninstall", ("hive", "HKLM"), ("uninstall", "\"" + exe + "\" /S"));
                // The command names a file under ProgramFiles64, which differs from this process's
                // ProgramFiles; the fixer must still find the file and run it.
                var got = new UninstallFixer(folders).Apply(f, ops, out _);
                Assert.True(got.Ok, got.Message);
                // Only the ending is checked, since the folder part of the launched path may
                // differ from the command string.
                Assert.EndsWith("uninst.exe /S", ran);
            }
            finally { File.Delete(exe); }
        }
    }
}
