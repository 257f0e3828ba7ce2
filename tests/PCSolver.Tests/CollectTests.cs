/*
 * Runs collection steps against the live user registry or feeds hand-built bytes and event fields
 * to the parsers, then checks that the judges turn what was collected into the expected findings.
 * Registry tests write uniquely named values under HKCU and remove them in finally blocks, so a
 * failed assertion does not leave entries behind. Most tests run one step on a fresh ScanContext
 * through Run; the second drives the whole Scan.Run pipeline with its default judges. Several
 * assertions match fragments of the Korean user-facing text, so rewording that text breaks them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PCSolver.Core;
using PCSolver.Core.Collect;
using PCSolver.Core.Disk;
using PCSolver.Core.Judge;
using PCSolver.Core.Parse;
using PCSolver.Core.Win;
using Xunit;

namespace PCSolver.Tests
{
    public class CollectTests
    {
        /// <summary>
        /// Runs one step on a new ScanContext and returns it, so each call sees the registry as it
        /// is at that moment; the startup test calls it three times to compare before the fix,
        /// after the fix and after undo.
        /// </summary>
        static ScanContext Run(ICollectStep step)
        {
            var ctx = new ScanContext();
            step.Run(ctx);
            return ctx;
        }

        [Fact]
        public void StartupStepReadsARunEntryAndSeesTheFixerTurnItOff()
        {
            // The GUID suffix keeps the Run value name unique, so Single below finds exactly one
            // entry and cannot hit a real one.
            string name = "PCSolverTest-" + Guid.NewGuid().ToString("N");
            string dir = Path.Combine(Path.GetTempPath(), name);
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "tool.exe");
            // Two bytes are enough for the file to exist, which is all ExeExists checks; the file
            // is expected to be reported as unsigned.
            File.WriteAllBytes(exe, new byte[] { 0x4D, 0x5A });
            var ops = new WinOps();
            try
            {
                // The value is quoted and carries an argument, so the ExePath assertion shows the
                // step strips both to recover the bare path.
                Assert.True(ops.SetRegistryString("HKCU", RunEntryOffFixer.RunKey, name, "\"" + exe + "\" /silent", false));
                var ctx = Run(new StartupStep());
                var e = ctx.Adware.Startup.Single(x => x.Name == name);
                Assert.Equal("HKCU Run", e.Location);
                Assert.Equal(exe, e.ExePath);
                Assert.True(e.ExeExists);
                // All four flags are joined with Or, so any one of them being set fails the check.
                Assert.False(e.Signed || e.OnNetworkPath || e.DisabledByUser || e.Wow32);

                // The entry carries what the fixer needs to find the value again.
                var f = new Finding { FixKind = "run-entry-off" };
                // Hive, key and name come from the collected entry rather than from constants, so
                // the test fails if the step records a location the fixer cannot find again.
                f.Data["hive"] = e.Hive; f.Data["key"] = e.KeyPath; f.Data["name"] = e.Name; f.Data["wow32"] = "false";
                var fixer = new RunEntryOffFixer(() => "S-1-5-21-1-2-3-1001");
                UndoRecord undo;
                Assert.True(fixer.Apply(f, ops, out undo).Ok);
                var off = Run(new StartupStep());
                Assert.True(off.Adware.Startup.Single(x => x.Name == name).DisabledByUser);
                // Turning the entry off must lower the startup count by exactly one, so a disabled
                // entry is no longer counted.
                Assert.Equal(ctx.Result.System.StartupCount - 1, off.Result.System.StartupCount);

                // Undo gets the record that Apply filled in, and a fresh scan must show the entry
                // enabled again.
                Assert.True(fixer.Undo(undo, ops).Ok);
                Assert.False(Run(new StartupStep()).Adware.Startup.Single(x => x.Name == name).DisabledByUser);
            }
            finally
            {
                // Cleanup removes both the Run value and the value the fixer wrote under the
                // approved key's Run subkey, in the same registry view as the writes.
                ops.DeleteRegistryValue("HKCU", RunEntryOffFixer.RunKey, name, false);
                ops.DeleteRegistryValue("HKCU", RunEntryOffFixer.ApprovedKey + "Run", name, false);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void RegistryStepsFeedTheDefaultJudgesThroughTheScan()
        {
            // Eight hex characters keep the names unique while staying short enough to serve as an
            // uninstall key name.
            string tag = "PCSolverTest" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string runName = "Wajam " + tag, program = "Superfish " + tag;   // names in the embedded list
            string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + tag;
            var ops = new WinOps();
            try
            {
                Assert.True(ops.SetRegistryString("HKCU", RunEntryOffFixer.RunKey, runName, @"C:\Users\x\AppData\Roaming\w\w.exe", false));
                Assert.True(ops.SetRegistryString("HKCU", key, "DisplayName", program, false));
                Assert.True(ops.SetRegistryString("HKCU", key, "UninstallString", @"C:\x\uninst.exe", false));

                // A null progress and an uncancelled token run both steps and the default judges;
                // CollectorErrors must be empty, so a step that throws cannot pass unnoticed.
                var r = Scan.Run(new ICollectStep[] { new StartupStep(), new ProgramStep() }, null, System.Threading.CancellationToken.None);
                Assert.Empty(r.CollectorErrors);
                Assert.Contains(r.Findings, f => f.FixKind == "run-entry-off" && f.Severity == Severity.Danger && f.Data["name"] == runName);
                Assert.Contains(r.Findings, f => f.FixKind == "uninstall" && f.Title.Contains(program) && f.Data["hive"] == "HKCU");
                Assert.Contains(r.Findings, f => f.Id == "adware:defender");
            }
            finally
            {
                ops.DeleteRegistryValue("HKCU", RunEntryOffFixer.RunKey, runName, false);
                // The uninstall key is removed as a whole tree; false means no exception if it is
                // already gone.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(key, false);
            }
        }

        /// <summary>
        /// Two days old, so the record falls inside the 30-day window that BugChecks30d describes;
        /// the four parameters are fixed values.
        /// </summary>
        static BugCheckRecord Bug(uint code) =>
            new BugCheckRecord { AtUtc = DateTime.UtcNow.AddDays(-2), Code = code, Params = new ulong[] { 1, 2, 3, 4 } };

        [Fact]
        public void DumpStepWithoutAdminLeavesAPermissionNoteAndUnreadDumpsSoftenTheText()
        {
            var ctx = Run(new DumpStep());   // a fresh context is not admin
            Assert.True(ctx.Health.DumpsNeedAdmin);
            // No dump was read at all, so the culprit list stays null rather than empty.
            Assert.Null(ctx.Health.DumpCulprits);
            ctx.Health.BugCheckRecords = new List<BugCheckRecord> { Bug(0x1A) };
            ctx.Health.BugChecks30d = 1;
            // The row id carries the bug-check code as eight lowercase hex digits: 0x1A gives
            // health:bsod:0000001a.
            Assert.Contains("관리자 권한이 없어 살피지 못함", HealthJudge.Judge(ctx.Health).Single(f => f.Id == "health:bsod:0000001a").Detail);

            // A dump the step could not read still counts, so "no matching dump" is not said flatly.
            var unread = KernelMinidump.Analyze(new byte[64], null);
            // A zeroed 64-byte buffer and a null buffer both return the unreadable note instead of
            // throwing.
            Assert.Equal(KernelMinidump.NoteUnreadable, unread.Note);
            Assert.Equal(KernelMinidump.NoteUnreadable, KernelMinidump.Analyze(null, null).Note);
            // A triage header with no driver list still gives its crash time, read from SystemTime at 0xFA8.
            var dump = new byte[0x2050];
            // Only the signature, two header fields and the timestamp are filled in; every other
            // byte stays zero.
            Encoding.ASCII.GetBytes("PAGEDU64").CopyTo(dump, 0);
            BitConverter.GetBytes(34404).CopyTo(dump, 0x30);
            BitConverter.GetBytes(4).CopyTo(dump, 0xF98);
            var crashed = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
            BitConverter.GetBytes(crashed.ToFileTimeUtc()).CopyTo(dump, 0xFA8);
            // The time is written with ToFileTimeUtc and must come back exactly equal, to the
            // second and as UTC.
            Assert.Equal(crashed, KernelMinidump.Analyze(dump, null).AtUtc);
            // The admin flag is not set here; only the unread culprit in the list changes the
            // wording of the detail.
            var h = new HealthInputs { BugChecks30d = 1, BugCheckRecords = new List<BugCheckRecord> { Bug(0x1A) }, DumpCulprits = new List<DumpCulprit> { unread } };
            Assert.Contains("읽지 못한 덤프가 있음", HealthJudge.Judge(h).Single(f => f.Id == "health:bsod:0000001a").Detail);
            // The single recorded crash is still counted, although its dump could not be read.
            Assert.Equal(1, CrashJudge.BugCheckCount(h, true));
        }

        /// <summary>
        /// Writes one 12-byte attribute slot starting at offset 2: id at byte 0, raw value as four
        /// little-endian bytes at 5, extra byte at 9. Slot 2 starts at 2 + 24 = 26, so its raw
        /// value sits at 31–34 and its extra byte at 35.
        /// </summary>
        static void Attr(byte[] data, int slot, byte id, uint raw, byte packedHigh = 0)
        {
            int at = 2 + slot * 12;
            data[at] = id;
            BitConverter.GetBytes(raw).CopyTo(data, at + 5);
            data[at + 9] = packedHigh;
        }

        [Fact]
        public void DiskHealthReadsNvmeAndAtaRecordsTheWayTheJudgeNeedsThem()
        {
            var log = new byte[512];
            log[0] = 0x02;                 // temperature warning only
            log[3] = 5; log[4] = 10;       // spare under its threshold
            // The 7 at offset 160 is the count the C: detail reports as data errors.
            log[5] = 30; log[160] = 7;
            var nvme = new DiskHealthInfo { Letters = "C:", ReadOk = true };
            Smart.ReadNvmeLog(nvme, log);

            var data = new byte[512];
            Attr(data, 0, 5, 8);
            Attr(data, 1, 197, 3);
            Attr(data, 2, 199, 12, packedHigh: 0xFF);   // maker-packed top bytes are not a count
            var ata = new DiskHealthInfo { Letters = "D:", ReadOk = true };
            Smart.ReadAtaData(ata, false, data);

            var rows = HealthJudge.Judge(new HealthInputs { Disks = new List<DiskHealthInfo> { nvme, ata } });
            // Rows are found by title prefix with ordinal comparison, since each disk's title
            // begins with its drive letters.
            var c = rows.Single(f => f.Title.StartsWith("C:", StringComparison.Ordinal));
            Assert.Equal(Severity.Danger, c.Severity);
            Assert.Contains("남은 5%, 기준 10%", c.Detail);
            Assert.Contains("데이터 오류 7건", c.Detail);
            // The spare-below-threshold wording must appear in place of the generic danger-signal
            // text, not alongside it.
            Assert.DoesNotContain("위험 신호", c.Detail);
            var d = rows.Single(f => f.Title.StartsWith("D:", StringComparison.Ordinal));
            Assert.Equal(Severity.Danger, d.Severity);
            Assert.Contains("대체한 기록 8건", d.Detail);
            Assert.Contains("대기 섹터) 3건", d.Detail);
            Assert.Contains("연결 오류", d.Detail);
            // The 0xFF byte in slot 2 is left out, so CrcErrors is 12 rather than a value with
            // high bits set.
            Assert.Equal(12UL, ata.CrcErrors);
        }

        [Fact]
        public void EventRecordsParsedAsTheLogStepsDoBecomeCrashRows()
        {
            var at = DateTime.UtcNow.AddDays(-1);
            // The first data field of a BugCheck 1001 event.
            var bug = CrashRecords.ParseBugCheck(at, "0x0000009f (0x0000000000000003, 0xffff8a0c1c4e2060, 0xfffff80327e6f750, 0xffff8a0c1d9e9010)");
            // The code is read from the hex number before the parenthesised parameters.
            Assert.Equal(0x9Fu, bug.Code);
            // A field holding a dump path and no code gives null instead of a record.
            Assert.Null(CrashRecords.ParseBugCheck(at, "C:\\Windows\\MEMORY.DMP"));
            // Application Error 1000: 0 exe, 1 version, 3 module, 4 module version, 6 code, 10 path.
            object[] error = { "foo.exe", "1.0", null, "clr.dll", "4.8", null, "c0000005", null, null, null, @"C:\Program Files\Foo\foo.exe" };
            var h = new HealthInputs
            {
                BugChecks30d = 1,
                BugCheckRecords = new List<BugCheckRecord> { bug },
                PowerLosses = new List<PowerLossRecord> { CrashRecords.ParseKernelPower41(at, new object[] { 0u }), CrashRecords.ParseKernelPower41(at, new object[] { 0x9Fu }) },
                HardwareErrors = new List<HardwareErrorRecord> { CrashRecords.ParseWhea(at, 18, new object[0]) },
                AppFails = new List<AppFailRecord>
                {
                    CrashRecords.ParseAppError(at, error), CrashRecords.ParseAppError(at.AddHours(-1), error),
                    CrashRecords.ParseAppHang(at.AddHours(-2), new object[] { "foo.exe", "1.0", null, null, null, @"C:\Program Files\Foo\foo.exe" }),
                },
            };
            var rows = HealthJudge.Judge(h);
            Assert.Contains(rows, f => f.Id == "health:bsod:0000009f");
            Assert.Contains("1번", rows.Single(f => f.Id == "health:power-loss").Title);
            Assert.Contains("복구되지 않은", rows.Single(f => f.Id == "health:whea:18").Title);
            var app = rows.Single(f => f.Id == "app:crash:foo.exe");
            Assert.Contains("비정상 종료 2번 · 응답 없음 1번", app.Detail);
            Assert.Contains("clr.dll", app.Detail);

            // The file-facts lookup returns a company padded and spaced out; Build trims it and
            // collapses the inner run of spaces to one.
            var detail = AppFailDetailBuilder.Build(h.AppFails, p => new FileFacts { Company = "  예시   회사 " }).Single();
            Assert.Equal("예시 회사", detail.Company);
            Assert.Equal(2, detail.Crashes);
            // The raw code c0000005 gains a 0x prefix.
            Assert.Equal("0xc0000005", detail.Events[0].ExceptionCode);
        }

        [Fact]
        public void UsbReconnectsLeaveOutDevicesStartedWithThePc()
        {
            var boot = new DateTime(2026, 11, 20, 9, 0, 0, DateTimeKind.Utc);
            var starts = new[] { boot.AddMinutes(1), boot.AddMinutes(40), boot.AddHours(-3), boot.AddMinutes(5) };
            // Given a boot time, one of the four starts is counted as starting with the PC and
            // left out; with no boot times, all four count.
            Assert.Equal(3, UsbHistoryStep.Reconnects(starts, new[] { boot }));
            Assert.Equal(4, UsbHistoryStep.Reconnects(starts, new DateTime[0]));
        }
    }
}
