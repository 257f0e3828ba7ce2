/*
 * Unit tests for HealthJudge, BackupJudge and CrashJudge. Each test builds an input record by
 * hand, passes it to one judge, and asserts on the ids, severities and texts of the findings that
 * come back. The only shared value is the fixed Now instant, which BackupJudge takes as a
 * parameter and the crash records are dated from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PCSolver.Core;
using PCSolver.Core.Judge;
using PCSolver.Core.Parse;
using Xunit;

namespace PCSolver.Tests
{
    public class JudgeTests
    {
        /// <summary>
        /// A fixed UTC instant, so offsets such as Now.AddDays(-2) fall in the same place on every
        /// run; it is passed to BackupJudge and dates the crash records.
        /// </summary>
        static readonly DateTime Now = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void HealthJudgeFlagsFullDriveAndFailingDisk()
        {
            var h = new HealthInputs();
            h.Disks.Add(new DiskHealthInfo { Letters = "C:", Model = "디스크", ReadOk = true, HasMedia = true, MediaErrors = 12 });
            // Shifting by 30 gives binary gigabytes: 1 GiB free of 256 GiB is about 0.4 %, which
            // the next assertion expects to give a non-Ok row whose id ends in the drive letter.
            h.Drives.Add(new DriveSpace { Letter = "C:", TotalBytes = 256L << 30, FreeBytes = 1L << 30 });
            var findings = HealthJudge.Judge(h);
            Assert.Contains(findings, f => f.Severity != Severity.Ok && f.Id.EndsWith("C:", StringComparison.Ordinal));
            // At least one Danger row is required; the disk's MediaErrors = 12 is the only
            // failing-disk input here.
            Assert.Contains(findings, f => f.Severity == Severity.Danger);
        }

        [Fact]
        public void HealthJudgeSaysNothingOfCrashesItCouldNotRead()
        {
            // new HealthInputs() leaves the record lists null and the count at -1: no crash rows.
            var findings = HealthJudge.Judge(new HealthInputs());
            Assert.DoesNotContain(findings, f => f.Id == "health:bugcheck" || f.Id.StartsWith("health:bsod:", StringComparison.Ordinal));
        }

        [Fact]
        public void BackupJudgeOrdersItsConcerns()
        {
            // Restore is off although three points exist, so the off state is the concern
            // reported; Single() requires exactly one backup row.
            var off = BackupJudge.Judge(new BackupStatus { RestoreOn = false, RestorePoints = 3 }, Now).Single();
            Assert.Equal(Severity.Caution, off.Severity);
            Assert.Contains("꺼져", off.Title);

            // Restore on with zero points is the second concern, also at Caution.
            var none = BackupJudge.Judge(new BackupStatus { RestoreOn = true, RestorePoints = 0 }, Now).Single();
            Assert.Equal(Severity.Caution, none.Severity);

            // Unknown (the starting values) is not "off": no concern.
            var unknown = BackupJudge.Judge(new BackupStatus(), Now).Single();
            Assert.Equal(Severity.Ok, unknown.Severity);
            Assert.Contains("복원 지점 모름", unknown.Detail);

            // Without admin rights a zero count is not read, so it is no concern either.
            var noAdmin = BackupJudge.Judge(new BackupStatus { RestoreOn = true, RestoreNeedsAdmin = true, RestorePoints = 0 }, Now).Single();
            Assert.Equal(Severity.Ok, noAdmin.Severity);
        }

        [Fact]
        public void CrashJudgePairsDumpsWithRecordsAndKeepsDumpOnlyCrashes()
        {
            // The same parameter array goes into the record and the first dump, with equal codes
            // one minute apart, so the count below treats them as one crash.
            var ps = new ulong[] { 1, 2, 3, 4 };
            var h = new HealthInputs
            {
                BugChecks30d = 1,
                BugCheckRecords = new List<BugCheckRecord> { new BugCheckRecord { AtUtc = Now.AddDays(-2), Code = 0x50, Params = ps } },
                DumpCulprits = new List<DumpCulprit>
                {
                    new DumpCulprit { AtUtc = Now.AddDays(-2).AddMinutes(1), Code = 0x50, Params = ps },
                    new DumpCulprit { AtUtc = Now.AddDays(-5), Code = 0xD1, Params = new ulong[] { 9, 9, 9, 9 } },
                },
            };
            // One record plus one dump without a record: two crashes.
            Assert.Equal(2, CrashJudge.BugCheckCount(h, true));
            // Passing false leaves out dumps that have no record, so only the one BugCheckRecord
            // counts.
            Assert.Equal(1, CrashJudge.BugCheckCount(h, false));
            var rows = CrashJudge.Judge(h).Select(f => f.Id).ToList();
            // Row ids carry the stop code as eight lowercase hex digits: 0x50 gives 00000050 and
            // 0xD1 gives 000000d1.
            Assert.Contains("health:bsod:00000050", rows);
            Assert.Contains("health:bsod:000000d1", rows);
        }
    }
}
