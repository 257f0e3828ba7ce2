/*
 * Tests for ScreenState, which turns findings into rows, summary cards, filters, button states and
 * progress bars, and for the busy gate that orders scans, repair runs and uploads, plus the
 * startup choices on elevation and server address. Scan builds the starting point most tests
 * share: four findings and a HandledLines that has recorded a Defender scan run, so every row test
 * sees the same mix of open and handled lines. PostFixFlow and PostScanFlow are driven by lambdas
 * that log each call, so the asserted lists give the order in which the flows make those calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PCSolver.Core;
using Xunit;

namespace PCSolver.Tests
{
    public class ScreenTests
    {
        /// <summary>
        /// A finding titled with its own id; kind is the repair kind, null for none.
        /// </summary>
        static Finding F(string id, Category c, Severity s, string kind = null)
        {
            return new Finding { Id = id, Category = c, Severity = s, FixKind = kind, Title = id };
        }

        // A scan with an adware danger, a printer caution, an info row, and a Defender scan that ran
        // (it stays in the rescan by design, so it is a handled line).
        static List<Finding> Scan(out HandledLines handled)
        {
            // The Defender row is Caution with a DefenderScan kind. It is recorded as run with
            // NeedsAttention set, so it counts as handled even though it stays in current.
            var def = F("adware:defender", Category.Adware, Severity.Caution, FixKinds.DefenderScan);
            var current = new List<Finding>
            {
                F("space:use", Category.PcHealth, Severity.Ok), F("spool", Category.Printer, Severity.Caution, FixKinds.SpoolClear),
                def, F("run:a", Category.Adware, Severity.Danger, FixKinds.RunEntryOff),
            };
            handled = new HandledLines();
            // The plan for the Defender row and its Ok result are recorded; Refresh then receives
            // the current findings so the handled lines can be matched against them.
            handled.AddFromRun(FixPlan.Build(new[] { def }), new List<FixResult> { new FixResult { Ok = true, NeedsAttention = true, FindingId = def.Id } });
            handled.Refresh(current, null);
            return current;
        }

        [Fact]
        public void ScanResultBecomesRowsCardsAndFixableList()
        {
            HandledLines handled;
            var current = Scan(out handled);
            var rows = ScreenState.Rows(current, handled);
            // Rows come in this order: Danger, open Caution, the handled Defender row, then Ok.
            Assert.Equal(new[] { "run:a", "spool", "adware:defender", "space:use" }, rows.Select(r => r.FindingId));
            var def = rows[2];
            // A handled line becomes a Guide row with no repair button.
            Assert.Equal(RowTone.Guide, def.Tone);
            Assert.False(def.CanFix);
            // Fixable drops handled and Ok findings and keeps the order of current (spool before
            // run:a), not the row order.
            Assert.Equal(new[] { "spool", "run:a" }, ScreenState.Fixable(current, handled).Select(f => f.Id));
            Assert.False(ScreenState.NothingToFixToShow(current, handled));
            // With only Ok and handled findings left, the nothing-to-fix state is shown.
            Assert.True(ScreenState.NothingToFixToShow(current.Where(f => f.Severity == Severity.Ok || f.Id == def.FindingId).ToList(), handled));

            // The third argument lists categories that could not be checked. With Printer among
            // them, the printer card reads unknown even though a printer caution exists.
            var c = ScreenState.Summarize(current, handled, new List<Category> { Category.Printer });
            Assert.Equal(new[] { "1", "1", "1", "모름" }, new[] { c.DangerText, c.CautionText, c.AdwareText, c.PrinterText });
            // The adware and caution notes both mention the one handled item; the danger note
            // mentions the unchecked categories and is empty when none are passed.
            Assert.Contains("고친 1건", c.AdwareNote);
            Assert.Contains("고친 1건", c.CautionNote);
            Assert.Contains("살피지 못한", c.DangerNote);
            Assert.Equal("", ScreenState.Summarize(current, handled, null).DangerNote);
        }

        [Fact]
        public void CardsFilterTheRowsTheyCount()
        {
            HandledLines handled;
            var current = Scan(out handled);
            var rows = ScreenState.Rows(current, handled);
            // NextFilter toggles: choosing a card selects it, and choosing the selected card again
            // clears the filter.
            Assert.Equal(SummaryCard.Adware, ScreenState.NextFilter(SummaryCard.None, SummaryCard.Adware));
            Assert.Equal(SummaryCard.None, ScreenState.NextFilter(SummaryCard.Adware, SummaryCard.Adware));

            // The handled Defender line is not an open adware problem.
            Assert.Equal(new[] { "run:a" }, ScreenState.FilterRows(rows, current, handled, SummaryCard.Adware).Select(r => r.FindingId));
            // A row without its Finding is matched through the current findings by id.
            var bare = new List<RowView> { new RowView { FindingId = "spool", Tone = RowTone.Caution } };
            Assert.Single(ScreenState.FilterRows(bare, current, handled, SummaryCard.Printer));
        }

        [Fact]
        public void RowsAfterAFixShowEachResultAboveTheRescan()
        {
            HandledLines handled;
            var current = Scan(out handled);
            var rows = ScreenState.Rows(current, handled);
            // A plan for two repairs with two Ok results; the spool result carries the message
            // that the problem was still there.
            var plan = FixPlan.Build(current.Where(f => f.Id == "run:a" || f.Id == "spool"));
            var results = new List<FixResult>
            {
                new FixResult { Ok = true, FindingId = "run:a" },
                new FixResult { Ok = true, FindingId = "spool", Message = FixRunner.StillThereMessage },
            };
            var spoolAgain = F("spool", Category.Printer, Severity.Caution, FixKinds.SpoolClear);
            // The rescan returns the spool problem again plus the Ok space row; run:a is gone from
            // it.
            var after = ScreenState.AfterFix(rows, plan, results, new List<Finding> { spoolAgain, current[0] }, handled);
            // Rows for the repaired findings come first, then the other rescan rows; the Defender
            // row is not in the rescan and is dropped.
            Assert.Equal(new[] { "run:a", "spool", "space:use" }, after.Select(r => r.FindingId));
            // run:a has an Ok result and is missing from the rescan, so it is Fixed and has no
            // button.
            Assert.Equal(RowTone.Fixed, after[0].Tone);
            Assert.False(after[0].CanFix);
            // Still there after the rescan: not fixed, and the row can be fixed again on the new finding.
            Assert.Equal(RowTone.Failed, after[1].Tone);
            Assert.Same(spoolAgain, after[1].Finding);
            Assert.True(after[1].CanFix);
            // RunSummary counts by outcome: one fixed and one not fixed.
            var summary = ScreenState.RunSummary(plan, results);
            Assert.Contains("고침 1건", summary);
            Assert.Contains("못 고침 1건", summary);

            // Cancelled after the first fix with no rescan: the untouched row stays as it was.
            var cut = ScreenState.AfterFix(rows, plan, results.Take(1).ToList(), null, handled);
            Assert.Equal(RowTone.Caution, cut.Single(r => r.FindingId == "spool").Tone);
            // The planned step that has no result is counted as not done.
            Assert.Contains("하지 않음 1건", ScreenState.RunSummary(plan, results.Take(1).ToList()));
        }

        [Fact]
        public void PerfRowsSlotInBeforeLighterRows()
        {
            HandledLines handled;
            var current = Scan(out handled);
            var rows = ScreenState.Rows(current, handled);
            // A perf finding is added to current after the rows already exist.
            current.Add(F("perf:cpu", Category.PcHealth, Severity.Caution));
            var with = ScreenState.WithPerfRows(rows, current, handled);
            // The Caution perf row goes after the handled Defender row and before the Ok row.
            Assert.Equal(new[] { "run:a", "spool", "adware:defender", "perf:cpu", "space:use" }, with.Select(r => r.FindingId));
            // Calling again with the row already present adds no duplicate.
            Assert.Equal(5, ScreenState.WithPerfRows(with, current, handled).Count);
        }

        [Fact]
        public void ButtonsFollowBusyStateAndLock()
        {
            // The arguments are check-only mode, data folder locked, lock reason, busy state and
            // fixable count; idle with two fixable rows enables every button.
            var idle = ScreenState.Buttons(false, false, null, Busy.Idle, 2);
            Assert.True(idle.CanRescan && idle.CanFixAll && idle.CanFixRow && idle.CanUndo && idle.CanOpenMenu);
            Assert.Null(idle.FixBlockedReason);
            // With zero fixable rows only Fix all is disabled.
            Assert.False(ScreenState.Buttons(false, false, null, Busy.Idle, 0).CanFixAll);

            // A locked data folder blocks every repair button but not rescan, and its reason is
            // passed through.
            var locked = ScreenState.Buttons(false, true, "폴더가 이상함", Busy.Idle, 2);
            Assert.False(locked.CanFixAll || locked.CanFixRow || locked.CanUndo);
            Assert.True(locked.CanRescan);
            Assert.Equal("폴더가 이상함", locked.FixBlockedReason);
            // With no reason given, the lock falls back to DataDir.LockedMessage.
            Assert.Equal(DataDir.LockedMessage, ScreenState.Buttons(false, true, null, Busy.Idle, 0).FixBlockedReason);
            // Check-only mode blocks Fix all and Undo and always gives a reason.
            var checkOnly = ScreenState.Buttons(true, false, null, Busy.Idle, 2);
            Assert.False(checkOnly.CanFixAll || checkOnly.CanUndo);
            Assert.NotNull(checkOnly.FixBlockedReason);

            // Every busy state disables the main buttons and pairing; only an upload cannot be
            // cancelled, and only a scan hides the repair strip.
            foreach (var busy in new[] { Busy.Scanning, Busy.Fixing, Busy.Uploading })
            {
                var b = ScreenState.Buttons(false, false, null, busy, 2);
                Assert.False(b.CanRescan || b.CanFixAll || b.CanFixRow || b.CanUndo || b.CanOpenMenu);
                Assert.Equal(busy != Busy.Uploading, b.CanCancel);
                Assert.False(ScreenState.CanPair(busy, false));
                Assert.Equal(busy != Busy.Scanning, ScreenState.FixStripVisible(busy));
                // A scan may be closed (the window cancels it); a fix or its upload may not.
                Assert.Equal(busy == Busy.Scanning, ScreenState.CloseBlockedReason(busy) == null);
            }
            // Pairing is blocked while the data folder is locked, even when idle.
            Assert.False(ScreenState.CanPair(Busy.Idle, true));
            // PairTip gives the lock text with its reason, or the uploading text while an upload
            // runs.
            Assert.Equal(UploadTexts.PairBlockedLocked("x"), ScreenState.PairTip(Busy.Idle, true, "x", true));
            Assert.Equal(UploadTexts.PairTipUploading, ScreenState.PairTip(Busy.Uploading, false, null, true));

            // Unknown progress is not shown as 0 %.
            Assert.False(ScreenState.BarFor(-1, -1).Known);
            // 1 of 4 done gives 25 %.
            Assert.Equal(25.0, ScreenState.BarFor(1, 4).Value);
        }

        [Fact]
        public async Task AfterAFixTheGateMovesToUploadAndFreesOnFailure()
        {
            // The gate starts in Fixing, the state a repair run leaves it in.
            var gate = new BusyGate();
            gate.TryEnter(Busy.Fixing);
            var seen = new List<string>();
            var during = Busy.Idle;
            var got = new UploadSummary();
            // The lambdas are, in order: rescan, report, a condition (true here), the upload
            // itself, done, upload started, and upload result.
            await PostFixFlow.RunAsync(gate,
                () => { seen.Add("rescan"); return Task.CompletedTask; },
                () => { seen.Add("report"); return Task.CompletedTask; },
                () => true,
                () => { during = gate.Current; throw new IOException(); },
                () => seen.Add("done:" + gate.Current),
                () => seen.Add("uploading"),
                s => { got = s; seen.Add("uploaded"); });
            // The upload throws, yet the flow still reports a null summary and finishes with the
            // gate back at Idle.
            Assert.Equal(new[] { "rescan", "report", "uploading", "uploaded", "done:Idle" }, seen);
            // The gate moved from Fixing to Uploading before the upload ran.
            Assert.Equal(Busy.Uploading, during);
            Assert.Null(got);   // shown as "올리지 못했습니다 … 다음 연결 때"

            gate.TryEnter(Busy.Fixing);
            seen.Clear();
            // With the condition false the upload lambda is never called, so its exception never
            // surfaces; only done runs, at Idle.
            await PostFixFlow.RunAsync(gate, () => Task.CompletedTask, () => Task.CompletedTask, () => false,
                () => { throw new InvalidOperationException("not paired"); },
                () => seen.Add("done:" + gate.Current), () => seen.Add("uploading"), s => seen.Add("uploaded"));
            Assert.Equal(new[] { "done:Idle" }, seen);

            gate.TryEnter(Busy.Scanning);
            // FinishAsync rethrows the finish step's exception, but still frees the gate and calls
            // the done callback.
            await Assert.ThrowsAsync<IOException>(() => PostScanFlow.FinishAsync(gate, () => { throw new IOException(); }, () => seen.Add("scan done")));
            Assert.Equal(Busy.Idle, gate.Current);
            Assert.Equal("scan done", seen.Last());
        }

        [Fact]
        public void StartDecidesElevation()
        {
            // With the first argument true the program runs as it is, whatever the others say;
            // with it false, all others false gives a relaunch.
            Assert.Equal(ElevationAction.RunAsIs, Elevation.Decide(true, true, true, true));
            Assert.Equal(ElevationAction.Relaunch, Elevation.Decide(false, false, false, false));
            // --no-elevate, an already relaunched copy, or a refused prompt: check only.
            foreach (var args in new[] { new[] { true, false, false }, new[] { false, true, false }, new[] { false, false, true } })
                Assert.Equal(ElevationAction.ContinueCheckOnly, Elevation.Decide(false, args[0], args[1], args[2]));
        }

        [Fact]
        public void StartTakesOnlyLoopbackServersAndPassesThemOnRelaunch()
        {
            // Null gives ServerAddress.Default.
            Assert.Equal(ServerAddress.Default, ServerAddress.Resolve(null));
            // The path is dropped; only scheme, host and port remain.
            Assert.Equal("http://127.0.0.1:8080", ServerAddress.Resolve("http://127.0.0.1:8080/api"));
            // Surrounding spaces are trimmed and the host is lowercased.
            Assert.Equal("http://localhost:9000", ServerAddress.Resolve(" http://LOCALHOST:9000 "));
            foreach (var bad in new[] { "https://127.0.0.1:443", "http://127.0.0.1.evil.example:80", "http://localhost:80@evil.example/", "http://pc.example:80" })
                Assert.Equal(ServerAddress.Default, ServerAddress.Resolve(bad));

            // The relaunch carries --server only when the address differs from Default.
            Assert.Equal("--elevated --server http://127.0.0.1:8080", Elevation.RelaunchArguments(ServerAddress.Resolve("http://127.0.0.1:8080")));
            // The default port drops out of the resolved address and is put back for the relaunch.
            Assert.Equal("--elevated --server http://localhost:80", Elevation.RelaunchArguments(ServerAddress.Resolve("http://localhost:80")));
            Assert.Equal("--elevated", Elevation.RelaunchArguments(ServerAddress.Default));
        }
    }
}
