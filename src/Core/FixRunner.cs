using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PCSolver.Core;

/// <summary>
/// Verified and UndoId are filled in by FixRunner; whatever a fixer puts in them is overwritten.
/// </summary>
public class FixResult
{
    public bool Ok { get; set; }
    public string? Message { get; set; }
    public bool NeedsAttention { get; set; }
    public bool Verified { get; set; }
    public string? FindingId { get; set; }
    public string? UndoId { get; set; }

    /// <summary>Extra plain-Korean notes about this result, in the order they arose.
    /// Every note that was shown in <see cref="Message"/> is in here.</summary>
    internal List<string> Notes { get; } = new();
}

public class FixRunner
{
    public const string StillThereMessage = "고쳤지만 다시 살펴보니 그대로입니다";
    public const string RescanFailedNote = "다시 살펴보지 못해 고쳐졌는지는 확인하지 못했습니다";

    private readonly ISystemOps _ops;
    private readonly UndoStore _store;
    private readonly IReadOnlyDictionary<string, IFixer> _fixers;
    private readonly Func<IProgress<(int Done, int Total, string? Detail)>?, ScanResult> _rescan;

    public FixRunner(ISystemOps ops, UndoStore store,
        IReadOnlyDictionary<string, IFixer> fixers,
        Func<IProgress<(int Done, int Total, string? Detail)>?, ScanResult> rescan)
    {
        _ops = ops ?? throw new ArgumentNullException(nameof(ops));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _fixers = fixers ?? throw new ArgumentNullException(nameof(fixers));
        _rescan = rescan ?? throw new ArgumentNullException(nameof(rescan));
    }

    /// <summary>Convenience for rescans that report no progress.</summary>
    public FixRunner(ISystemOps ops, UndoStore store,
        IReadOnlyDictionary<string, IFixer> fixers,
        Func<ScanResult> rescan)
        : this(ops, store, fixers, IgnoreProgress(rescan)) { }

    private static Func<IProgress<(int Done, int Total, string? Detail)>?, ScanResult> IgnoreProgress(
        Func<ScanResult> rescan)
    {
        if (rescan is null) throw new ArgumentNullException(nameof(rescan));
        return _ => rescan();
    }

    /// <summary>Convenience for rescans that only hand back findings — the
    /// post-fix rescan then simply counts no unread categories.</summary>
    public FixRunner(ISystemOps ops, UndoStore store,
        IReadOnlyDictionary<string, IFixer> fixers,
        Func<IEnumerable<Finding>> rescan)
        : this(ops, store, fixers, WrapRescan(rescan)) { }

    private static Func<ScanResult> WrapRescan(Func<IEnumerable<Finding>> rescan)
    {
        if (rescan is null) throw new ArgumentNullException(nameof(rescan));
        return () =>
        {
            var findings = rescan();
            return findings is null ? null! : new ScanResult { Findings = findings.ToList() };
        };
    }

    /// <summary>Whether this kind of fix is still surfaced by a rescan even after it
    /// succeeded — for a fix that by design keeps reporting (the user still has to act),
    /// surfaced-again is "nothing changed", never "the fix failed".</summary>
    public static bool StaysVisibleInRescan(string? fixKind)
        => fixKind is not null && StayVisibleKinds.Contains(fixKind);

    public List<FixResult> Run(List<PlannedFix> plan, IProgress<(int, int, string?)>? progress, CancellationToken ct,
        IProgress<(int, int, string?)>? recheckProgress = null)
    {
        var results = new List<FixResult>();
        if (plan is null || plan.Count == 0) return results;

        // Scoped to this call and cleared on the way out.
        var aware = _ops as ICancelAware;
        // Lets the system operations see this run's token while it lasts; it is reset in finally
        // even if a fixer throws, so a later call never inherits a cancelled token.
        if (aware is not null) aware.Cancel = ct;
        try
        {
            for (var i = 0; i < plan.Count; i++)
            {
                // Cancellation is checked before each fix, not during it; the fix already running
                // is only stopped if it throws OperationCanceledException itself.
                if (ct.IsCancellationRequested)
                {
                    Log.Write("고치기", "취소됨 - " + results.Count + "/" + plan.Count + "건에서 멈춤");
                    break;
                }

                var p = plan[i];
                Report(progress, i, plan.Count, p?.Label);
                // results[i] always pairs with plan[i]: each pass adds exactly one result, and a
                // stop only shortens the tail. NoteRestorableCopies and Verify both rely on this.
                var r = RunOne(p!, ct, out var cancelledInside);
                r.FindingId = p?.Finding?.Id;
                results.Add(r);
                if (cancelledInside) break;
                // The final 100% progress report is sent only when the whole plan ran; after a
                // cancel, progress stays at the last item started.
                if (i == plan.Count - 1)
                    Report(progress, plan.Count, plan.Count, null);
            }
        }
        finally
        {
            if (aware is not null) aware.Cancel = CancellationToken.None;
        }

        // Notes are added before Verify, so a "still there" message carries the restore note too.
        NoteRestorableCopies(plan, results);
        Verify(plan, results, recheckProgress);
        return results;
    }

    /// <summary>The copy removal finding's note, restated where the user will now look.</summary>
    public const string CopyRestorableNote = "지운 사본은 [지난번 고친 것]에서 되살릴 수 있습니다";
    public const string NotVerifiedNote = "다시 살펴보지 못해 확인하지 못했습니다";

    /// <summary>
    /// When a printer's port repair failed while the copy it points at was removed
    /// successfully in the same run, the port result gets a note telling the user
    /// where the removed copy can be restored.
    /// </summary>
    private static void NoteRestorableCopies(List<PlannedFix> plan, List<FixResult> results)
    {
        for (var i = 0; i < results.Count; i++)
        {
            var finding = plan[i]?.Finding;
            // Only failed port repairs that name a live copy are considered, and each one gets at
            // most one note.
            if (finding is null || finding.FixKind != "printer-port" || results[i].Ok) continue;
            if (finding.Data is null
                || !finding.Data.TryGetValue("liveCopy", out var copy)
                || string.IsNullOrWhiteSpace(copy)) continue;

            for (var j = 0; j < results.Count; j++)
            {
                var other = plan[j]?.Finding;
                if (other is null || other.FixKind != "printer-copy-delete" || !results[j].Ok
                    || other.Data is null || !other.Data.TryGetValue("printer", out var printer)) continue;

                // Names are compared trimmed and ignoring case, which matches how FixPlan pairs
                // copies with ports.
                if (!string.Equals((printer ?? "").Trim(), copy.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;

                AddNote(results[i], CopyRestorableNote);
                break;
            }
        }
    }

    public FixResult Undo(UndoRecord record)
    {
        if (record is null) return Fail("되돌릴 기록이 없습니다.");
        // An undo record is reversed once; a second attempt is refused before any fixer is
        // reached.
        if (record.Undone) return Fail("이미 되돌린 기록입니다.");

        if (record.FixKind is null || !_fixers.TryGetValue(record.FixKind, out var fixer) || fixer is null)
        {
            Log.Write("되돌리기", "되돌리는 방법을 모르는 종류");
            return Fail("이 기록을 되돌리는 방법을 알지 못합니다.");
        }

        FixResult result;
        try
        {
            result = fixer.Undo(record, _ops) ?? Fail("되돌리지 못했습니다.");
        }
        catch (Exception e)
        {
            Log.Write("되돌리기 (" + record.FixKind + ")", "실패: " + e.GetType().Name);
            return Fail("되돌리는 중 문제가 생겨 하지 못했습니다.");
        }

        if (result.Ok)
        {
            // The change has already been reversed at this point, so a failure to mark the record
            // keeps the result Ok and only adds a note.
            try { _store.MarkUndone(record.Id); }
            catch (Exception e)
            {
                Log.Write("되돌리기 (" + record.FixKind + ")", "됐지만 기록에 표시하지 못함: " + e.GetType().Name);
                result.Message = Join(result.Message, "되돌렸지만 기록에 표시하지 못했습니다");
            }
        }

        Log.Write("되돌리기 (" + record.FixKind + ")", result.Ok ? "성공" : "실패");
        return result;
    }

    private FixResult RunOne(PlannedFix p, CancellationToken ct, out bool cancelledInside)
    {
        cancelledInside = false;
        var finding = p?.Finding;
        var kind = finding?.FixKind;

        if (kind is null || !_fixers.TryGetValue(kind, out var fixer) || fixer is null)
        {
            Log.Write("고치기 (" + (kind ?? "종류 없음") + ")", "고치는 방법을 모름");
            return Fail("이 항목을 고치는 방법을 아직 알지 못합니다.");
        }

        FixResult result;
        UndoRecord? undo = null;
        try
        {
            result = fixer.Apply(finding!, _ops, out undo) ?? Fail("고치지 못했습니다.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Log.Write("고치기 (" + kind + ")", "취소됨");
            cancelledInside = true;
            result = Fail("취소되어 중간에 멈췄습니다.");
        }
        catch (Exception e)
        {
            Log.Write("고치기 (" + kind + ")", "실패: " + e.GetType().Name);
            result = Fail("고치는 중 문제가 생겨 고치지 못했습니다.");
        }

        // Never caller-trusted: these become true only in Verify, against a rescan
        result.Verified = false;
        result.UndoId = null;

        // A failed fix still saves its undo record if the fixer handed one back, since partial
        // changes may need reversing.
        if (undo is not null && p!.Reversible)
            SaveUndo(undo, fixer, finding!, result);

        Log.Write("고치기 (" + kind + ")", result.Ok ? (result.NeedsAttention ? "확인 필요" : "성공") : "실패");
        return result;
    }

    private void SaveUndo(UndoRecord undo, IFixer fixer, Finding f, FixResult r)
    {
        // Always minted here, never supplied by a fixer — a blank id can no longer
        // collide and overwrite an unrelated record
        undo.Id = Guid.NewGuid().ToString("N");
        undo.FixKind = fixer.Kind ?? f.FixKind;
        if (undo.FindingTitle is null) undo.FindingTitle = f.Title ?? "";
        if (undo.AtKst == default) undo.AtKst = Kst.Now();

        try
        {
            _store.Save(undo);
            r.UndoId = undo.Id;
        }
        catch (Exception e)
        {
            Log.Write("되돌리기 기록 남기기 (" + f.FixKind + ")", "실패: " + e.GetType().Name);
            AddNote(r, "되돌리기 기록을 남기지 못했습니다");
        }
    }

    /// <summary>True for every fix kind that, by design, keeps reporting the same
    /// finding even after the fix ran — the next rescan surfacing it again is "the
    /// scan ran again", never "your fix did not stick", so the result stays a
    /// success instead of being told "still there" and stacked as a failure.</summary>
    private static readonly HashSet<string> StayVisibleKinds = new()
    {
        "defender-scan",
        "browser-reset-open",
        "ext-block"
    };

    private void Verify(List<PlannedFix> plan, List<FixResult> results, IProgress<(int, int, string?)>? recheckProgress)
    {
        // With no successful fix, nothing can be confirmed, so the rescan is skipped entirely.
        if (results.Count == 0 || !results.Any(x => x.Ok)) return;

        HashSet<string> stillThere;
        HashSet<Category> unread;
        try
        {
            var after = _rescan(recheckProgress);
            // A null rescan result is handled like a thrown one: every successful fix is marked as
            // not checked.
            if (after is null) throw new InvalidOperationException("다시 점검 결과가 없음");

            // Finding ids are matched exactly, case included.
            stillThere = new HashSet<string>(
                (after.Findings ?? new List<Finding>()).Where(x => x is not null && x.Id is not null).Select(x => x.Id!),
                StringComparer.Ordinal);
            unread = new HashSet<Category>(after.UnreadCategories ?? new List<Category>());
        }
        catch (Exception e)
        {
            Log.Write("고친 뒤 다시 점검", "실패: " + e.GetType().Name);
            foreach (var r in results.Where(x => x.Ok))
            {
                r.Verified = false;
                r.Message = Join(r.Message, RescanFailedNote);
            }
            return;
        }

        int gone = 0, stale = 0, unchecked_ = 0;
        for (var i = 0; i < results.Count; i++)
        {
            var r = results[i];
            var pf = plan[i]?.Finding;
            if (!r.Ok || pf is null || pf.Id is null) continue;

            if (unread.Contains(pf.Category))
            {
                // Nothing of this category looked this time, so "absent below" would
                // prove nothing — unchecked never counts as gone
                r.Verified = false;
                AddNote(r, NotVerifiedNote);
                unchecked_++;
                continue;
            }

            if (!stillThere.Contains(pf.Id))
            {
                r.Verified = true;
                gone++;
            }
            else if (!StaysVisibleInRescan(pf.FixKind))
            {
                // Still found: the message says so, followed by the notes gathered so far.
                r.Verified = false;
                // The fixer's message is replaced here; only the notes gathered in Notes carry
                // over into the new text.
                r.Message = StillThereMessage;
                foreach (var note in r.Notes)
                    r.Message = Join(r.Message, note);
                stale++;
            }
        }

        Log.Write("고친 뒤 다시 점검", "고친 " + results.Count(x => x.Ok) + "건 중 사라짐 " + gone
            + "건, 그대로 " + stale + "건, 못 살펴 확인 못 함 " + unchecked_ + "건");
    }

    private static FixResult Fail(string message) => new() { Ok = false, Message = message };

    private static void AddNote(FixResult r, string note)
    {
        r.Notes.Add(note);
        r.Message = Join(r.Message, note);
    }

    /// <summary>
    /// A blank message becomes just the note; otherwise the note goes in brackets, e.g. "A" plus
    /// "B" gives "A (B)".
    /// </summary>
    private static string Join(string? message, string note)
        => string.IsNullOrWhiteSpace(message) ? note : message!.TrimEnd() + " (" + note + ")";

    private static void Report(IProgress<(int, int, string?)>? progress, int done, int total, string? label)
    {
        if (progress is null) return;
        // A failing progress receiver is logged and ignored, so it can never stop a repair.
        try { progress.Report((done, total, label)); }
        catch (Exception e) { Log.Write("고치기 진행 알림", "받는 쪽이 실패: " + e.GetType().Name); }
    }
}
