/*
 * Runs one check screen from start to finish. It runs the collect steps on a thread-pool task,
 * turns the findings into rows and summary counts, runs planned fixes and their follow-up recheck,
 * saves pending results and fix reports, and uploads them when paired. A BusyGate lets only one
 * long job run at a time: EnterBusy and LeaveBusy bracket each job, and _cts is created first so
 * Cancel can reach the running task. Each scan also starts a slowness measurement, which is
 * attached at once if it finished early or later by FinishPerfAsync, which rewrites the saved
 * file. After an upload, an AI diagnosis poll starts. Each poll carries an _aiGen number so late
 * answers from an older poll are dropped, and Refresh rebuilds the panel model but swaps it in
 * only when its signature changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using PCSolver.Core;
using PCSolver.Core.Win;

namespace PCSolver.Views
{
    // 점검 화면의 상태와 동작.
    public class ScanViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// When true, RunFixAsync and OpenUndo refuse to work, and the constructor does not open
        /// the undo store.
        /// </summary>
        private readonly bool _checkOnly;
        private readonly bool _admin;
        /// <summary>
        /// Factories rather than instances: each fix or undo call builds new ops, a fresh step list
        /// and a fresh fixer table. The constructor fills in defaults when a factory is null.
        /// </summary>
        private readonly Func<UndoStore> _openStore;
        private readonly Func<ISystemOps> _makeOps;
        private readonly Func<IReadOnlyList<ICollectStep>> _steps;
        private readonly Func<IReadOnlyDictionary<string, IFixer>> _fixers;
        private readonly PairSession _session;
        private readonly Func<IPerfSource> _perfSource;
        /// <summary>
        /// Holds the current measurement run together with a task that completes once the scan is
        /// over and the run's after-work is done. WaitPerfBeforeUploadAsync waits on this through
        /// WhenDone.
        /// </summary>
        private readonly PerfGate _perf = new PerfGate();
        /// <summary>
        /// True only while WaitPerfBeforeUploadAsync is awaiting. It changes the wording of
        /// PerfText and ProgressText during that wait.
        /// </summary>
        private bool _perfUploadWaiting;
        /// <summary>
        /// Single holder of the Busy state. When TryEnter refuses, EnterBusy returns false and the
        /// caller returns without touching anything else.
        /// </summary>
        private readonly BusyGate _gate = new BusyGate();

        /// <summary>
        /// Opened lazily by TryOpenStore and then reused. _storeFailed latches after the first
        /// failure, so later calls return false without retrying, and _storeFailedReason feeds
        /// LockReason.
        /// </summary>
        private UndoStore _store;
        private bool _storeFailed;
        private string _storeFailedReason;
        /// <summary>
        /// Shared by scan and fix. It is created just before EnterBusy and disposed and nulled when
        /// the job completes normally, and CanCancel and ShowFixCancel check it for null.
        /// </summary>
        private System.Threading.CancellationTokenSource _cts;
        /// <summary>
        /// Findings of the shown result. Rows, summary counts, the fixable list and the AI panel
        /// are all derived from this list.
        /// </summary>
        private List<Finding> _current = new List<Finding>();
        private ScanResult _result;
        /// <summary>
        /// Separates "no scan yet", where cards show "-" and the empty hint can appear, from a
        /// result that simply has no findings.
        /// </summary>
        private bool _hasResult;
        private List<RowView> _rows = new List<RowView>();
        private string _progressText;
        /// <summary>
        /// BarFor(-1, -1) is the unknown-progress state, so the bar starts indeterminate rather
        /// than at 0%.
        /// </summary>
        private ProgressBarValue _bar = ScreenState.BarFor(-1, -1);
        /// <summary>
        /// Together with _fixLong and _fixIndex, this times the plan item currently being fixed.
        /// _fixIndex is -1 whenever no item is being timed.
        /// </summary>
        private Stopwatch _fixClock;
        private bool _fixLong;
        private int _fixIndex = -1;
        private DispatcherTimer _tick;
        /// <summary>
        /// Set by Cancel so that progress reports arriving after the request are dropped instead of
        /// overwriting the stopping text.
        /// </summary>
        private bool _cancelling;
        /// <summary>
        /// Set on the first recheck progress report. After that, CanCancel is false and CancelNote
        /// switches text.
        /// </summary>
        private bool _rechecking;
        private string _status;
        private string _emptyHint;
        /// <summary>
        /// Ids of findings already dealt with. It is refreshed for each shown result, has each fix
        /// run added to it, and is cleared after an undo.
        /// </summary>
        private readonly HandledLines _handled = new HandledLines();

        /// <summary>
        /// Mirrors the gate, so every Busy check reads the gate's current holder.
        /// </summary>
        private Busy _busy { get { return _gate.Current; } }

        // AI 진단이 어느 점검에 묶였는지.
        private readonly AiTarget _aiTarget = new AiTarget();
        /// <summary>
        /// Latest diagnosis view from the server; null until the first successful answer for the
        /// current target.
        /// </summary>
        private DiagnosisView _aiView;
        /// <summary>
        /// Status line shown in place of or next to the view: waiting, retrying, time limit, or an
        /// error text from AiPanel.NoteFor.
        /// </summary>
        private string _aiNote;
        private System.Threading.CancellationTokenSource _aiCts;
        /// <summary>
        /// Raised by every StartAiWatch and StopAiWatch. A callback whose captured number differs
        /// from this value is ignored.
        /// </summary>
        private int _aiGen;
        /// <summary>
        /// Set when a scan stopped an active poll. It lets a failed or cancelled scan restart
        /// polling for the same target.
        /// </summary>
        private bool _aiPausedByScan;
        private bool _aiExpanded;
        /// <summary>
        /// Makes the first answer expand the panel only once per target. It is also set when the
        /// user toggles the panel.
        /// </summary>
        private bool _aiAutoOpened;
        private bool _aiOtherOpen;
        /// <summary>
        /// True while a feedback request is in flight. SendFeedbackAsync returns early and
        /// AiCanSend is false while it is set.
        /// </summary>
        private bool _aiSending;
        private string _aiFeedbackNote;
        /// <summary>
        /// Signature of the model currently held in _ai. RebuildAi compares against it to decide
        /// whether to swap models.
        /// </summary>
        private string _aiSig;
        private DispatcherTimer _aiTick;

        // AI 진단 패널의 보이는 내용 — 글은 AiPanel 이 정한다.
        private AiPanelModel _ai = AiPanel.Build(null, new List<Finding>(), new HashSet<string>(), false);
        private string _aiOtherText = "";
        /// <summary>
        /// Server clock offset taken from answers. It is added to Kst.Now when the elapsed time is
        /// computed.
        /// </summary>
        private TimeSpan _aiClockOffset = TimeSpan.Zero;

        // 현재 걸러 보는 표시 상태 — 내는 글의 모양에는 들지 않아요.
        private SummaryCard _filter;
        // 지금 펼쳐 둔 줄.
        private RowView _expanded;

        /// <summary>
        /// Every collaborator is optional; a null argument gets the default built in the body.
        /// </summary>
        public ScanViewModel(bool checkOnly, bool admin,
                             Func<UndoStore> openStore = null, Func<ISystemOps> makeOps = null,
                             Func<IReadOnlyList<ICollectStep>> steps = null,
                             Func<IReadOnlyDictionary<string, IFixer>> fixers = null,
                             PairSession session = null,
                             Func<IPerfSource> perfSource = null)
        {
            _perfSource = perfSource ?? (() => new PCSolver.Core.Win.WmiPerfSource());
            _checkOnly = checkOnly;
            _admin = admin;
            _openStore = openStore ?? (UndoStore.OpenAdminOnly);
            _makeOps = makeOps ?? (() => new WinOps());
            // 자료를 모으는 차례는 실행할 때마다 새로 짜요.
            _steps = steps ?? ScanSteps.Default;
            // 고치기의 차례 표(groupKey→부품) — 실행할 때마다 새로 짜요.
            _fixers = fixers ?? (() => Fixers.All());
            _session = session ?? new PairSession(new ServerClient(new HttpTransport(App.ServerUrl)),
                                                  () => DataDir.Sub("pending"));
            // Opens the undo store at construction only when fixing is possible. A failure here
            // latches the lock banner before the first Refresh.
            if (!_checkOnly && !DataDir.FixingLocked) TryOpenStore();
            // Computes the AI model and raises every property once, so bindings start from current
            // values.
            Refresh();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the property name when called from a setter. Refresh passes
        /// null, which raises all properties.
        /// </summary>
        private void Raise([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            // Copies the handler to a local before testing it, so a concurrent unsubscribe cannot
            // cause a null call.
            var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(name));
        }

        // ---- 화면 조각들이 묻는 글 ----------------------------------------
        private void Refresh()
        {
            // Runs before RefreshExpandedDetail because the row detail reads _ai.Candidates and
            // must see the newest model.
            RebuildAi();
            RefreshExpandedDetail();
            Raise(null);
        }
        public string CustomerLine { get { return ScreenState.CustomerLineFor(_session.Pair); } }
        public string MatchLine { get { return ScreenState.MatchLine(_session.LatestAnswer); } }
        public bool HasMatchLine { get { return MatchLine != null; } }
        public string HeaderSecondLine
        {
            get
            {
                // Passes a null time when there is no result, so the header can show a line
                // without a scan time.
                return ScreenState.HeaderSecondLine(
                    _checkOnly, _result == null ? (DateTimeOffset?)null : _result.AtKst);
            }
        }
        public string HeaderThirdLine
        {
            get { return ScreenState.HeaderThirdLine(_checkOnly, _result != null && _result.OtherAccount); }
        }
        public bool HasHeaderThird { get { return HeaderThirdLine != null; } }

        // ---- AI 진단 패널 -------------------------------------------------
        // 글은 AiPanel 이 정하고 뷰모델은 받아 둔다.
        public string AiTitle { get { return "AI 진단"; } }
        public string AiStatusText { get { return _ai.StatusText; } }
        public bool HasAiSteps { get { return _ai.HasSteps; } }

        // 자세히 보기를 닫은 때에는 단계 표시를 머리줄에 낸다.
        public bool ShowAiStepsInHeader { get { return _ai.HasSteps && !AiShowDetails; } }
        public IReadOnlyList<AiStepView> AiSteps { get { return _ai.Steps; } }
        public string AiStepsName { get { return AiTexts.StepsAutomationName(_ai.Step); } }
        // 경과 시간은 1초 초시계로 새로 묻는다 — 서버 시각과의 어긋남을 더해 보여 준다.
        public string AiElapsedText
        {
            // Returns an empty string whenever the timer is off. HasAiElapsed then hides the
            // elapsed label, so no frozen time is left on screen.
            get
            {
                if (_aiTick == null || !_aiTick.IsEnabled) return "";
                return AiPanel.ElapsedText(_ai, Kst.Now() + _aiClockOffset);
            }
        }
        public bool HasAiElapsed { get { return !string.IsNullOrEmpty(AiElapsedText); } }
        // 답이 와도 자세한 내용은 펼칠 때에만 보인다.
        public bool AiHasDetails { get { return _ai.HasAnswer; } }
        /// <summary>
        /// Details need both an answer and the expanded flag, so an unread answer stays folded
        /// until opened.
        /// </summary>
        public bool AiShowDetails { get { return _ai.HasAnswer && _aiExpanded; } }
        public string AiToggleText { get { return _aiExpanded ? "접기" : "자세히 보기"; } }
        public string AiPreviousNote { get { return _ai.PreviousNote; } }
        public bool HasAiPreviousNote { get { return _ai.PreviousNote != null; } }
        public string AiConfidenceBand { get { return _ai.ConfidenceBand; } }
        public bool HasAiConfidenceBand { get { return _ai.ConfidenceBand != null; } }
        public string AiSummaryLabel { get { return "요약"; } }
        public string AiSummary { get { return _ai.Summary; } }
        public bool HasAiSummary { get { return _ai.Summary != null; } }
        public IReadOnlyList<AiPointView> AiPoints { get { return _ai.Points; } }
        public bool HasAiPoints { get { return _ai.HasPoints; } }
        public string AiConfidenceText { get { return _ai.ConfidenceText; } }
        public bool HasAiConfidenceText { get { return _ai.ConfidenceText != null; } }
        public IReadOnlyList<AiCandidateView> AiCandidates { get { return _ai.Candidates; } }
        public string AiReviewText { get { return _ai.ReviewText; } }
        public bool HasAiReviewText { get { return _ai.ReviewText != null; } }
        /// <summary>
        /// Shows a fixed pointer to the row's fix button when row fixing is allowed, and otherwise
        /// the reason the buttons give.
        /// </summary>
        public string AiFixTip { get { return CanFixRow ? "목록의 그 줄 [고치기] 와 같습니다 — 누르면 무엇을 하는지 먼저 보여 드립니다" : FixRowTip; } }

        // 회신 영역.
        public bool AiShowFeedback { get { return _ai.ShowFeedback; } }
        public string AiFeedbackQuestion { get { return _ai.FeedbackQuestion; } }
        public IReadOnlyList<AiFeedbackOption> AiFeedbackOptions { get { return _ai.FeedbackOptions; } }
        public string AiFeedbackWhere { get { return _ai.FeedbackWhere; } }
        public bool HasAiFeedbackWhere { get { return _ai.FeedbackWhere != null; } }
        // 보내는 중이거나 묻는 점검이 없으면 보내지 않는다.
        public bool AiCanSend { get { return !_aiSending && _aiTarget.Asking != null; } }
        /// <summary>
        /// The free-text box opens either because the user opened it here or because the server's
        /// saved choice is already "other".
        /// </summary>
        public bool AiShowOther { get { return _ai.ShowFeedback && (_aiOtherOpen || _ai.FeedbackChoice == "other"); } }
        /// <summary>
        /// The close button is hidden while the saved choice is "other", so a stored other-cause
        /// reply can only be replaced or cleared.
        /// </summary>
        public bool AiShowOtherClose { get { return _ai.FeedbackChoice != "other"; } }
        // 적는 도중에는 받은 글로 바꾸지 않아요.
        private bool _aiOtherTouched;
        public string AiOtherText
        {
            get { return _aiOtherText; }
            set
            {
                // Null becomes an empty string, and an unchanged value returns early, so a binding
                // echo does not mark the text as touched.
                var v = value ?? "";
                if (v == _aiOtherText) return;
                _aiOtherText = v;
                // Once touched, answers arriving from the server are passed to
                // OtherTextAfterAnswer with this flag so typing in progress is not replaced.
                _aiOtherTouched = true;
                Raise();
            }
        }
        public string AiOtherLabel { get { return "다른 원인"; } }
        public string AiOtherPlaceholder { get { return "실제 원인을 짧게 적어 주세요"; } }
        public string AiOtherNote { get { return "이 글은 다음 AI 진단의 근거로 쓰입니다 — 고객 이름 · 상호는 적지 마세요"; } }
        public string AiOtherSendText { get { return "보내기"; } }
        public string AiOtherCloseText { get { return "닫기"; } }
        // 보낸 회신이 있을 때에만 지우기를 보인다.
        public bool AiShowClear { get { return _ai.FeedbackChoice != null; } }
        public string AiClearText { get { return "회신 지우기"; } }
        public string AiFeedbackNote { get { return _aiFeedbackNote; } }
        public bool HasAiFeedbackNote { get { return !string.IsNullOrEmpty(_aiFeedbackNote); } }

        public bool IsFixableNow(Finding f)
        {
            // Compares by reference, so a finding with the same id taken from another result list
            // does not count as fixable now.
            return f != null && FixableFindings.Any(x => object.ReferenceEquals(x, f));
        }

        public void ToggleAi()
        {
            _aiExpanded = !_aiExpanded;
            // Marks the panel as handled by the user, so a first answer arriving later will not
            // force it open again.
            _aiAutoOpened = true;
            Refresh();
        }

        // 보이는 내용이 바뀌었을 때에만 모델을 바꾼다.
        private void RebuildAi()
        {
            // Builds a fresh model from the current view, findings, handled ids, pairing state and
            // note on every Refresh.
            var fresh = AiPanel.Build(_aiView, _current, _handled.Ids(),
                _session.IsPaired, _aiNote);
            var sig = Signature(fresh);
            // When nothing visible changed, the old model object is kept, so the list properties
            // keep returning the same instances.
            if (sig != _aiSig)
            {
                _aiSig = sig;
                _ai = fresh;
            }
            // Runs on every rebuild because both the model's TickElapsed flag and the poll state
            // can change between calls.
            SyncAiTick();
        }

        // 초시계는 묻는 중이고 경과 시간을 보일 때에만 돈다.
        private void SyncAiTick()
        {
            // The timer runs only when the model asks for elapsed ticks and a poll is active. It
            // is created once and then started or stopped.
            if (_ai.TickElapsed && _aiCts != null)
            {
                if (_aiTick == null)
                {
                    _aiTick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                    // Each tick raises only the two elapsed properties, not a full Refresh.
                    _aiTick.Tick += (s, e) => { Raise("AiElapsedText"); Raise("HasAiElapsed"); };
                }
                if (!_aiTick.IsEnabled) _aiTick.Start();
            }
            else if (_aiTick != null && _aiTick.IsEnabled) _aiTick.Stop();
        }

        /// <summary>
        /// Joins every visible field of the model with separators, so any change in shown text,
        /// flags, points, candidates or options yields a different string.
        /// </summary>
        private static string Signature(AiPanelModel m)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(m.Step).Append('|').Append(m.Since).Append('|').Append(m.TickElapsed).Append('|')
              .Append(m.StatusText).Append('|').Append(m.HasAnswer).Append('|')
              .Append(m.PreviousNote).Append('|').Append(m.Summary).Append('|')
              .Append(m.ConfidenceText).Append('|').Append(m.ConfidenceBand).Append('|')
              .Append(m.ReviewText).Append('|').Append(m.ShowFeedback).Append('|')
              .Append(m.FeedbackChoice).Append('|').Append(m.FeedbackOtherText).Append('|')
              .Append(m.FeedbackWhere).Append('\n');
            // A point is prefixed with '+' when seen and '?' otherwise, so a change in the seen
            // flag alone alters the signature.
            foreach (var p in m.Points) sb.Append(p.Seen ? "+" : "?").Append(p.Text).Append('\n');
            foreach (var c in m.Candidates)
            {
                sb.Append(c.RankText).Append('|').Append(c.Title).Append('|').Append(c.Why).Append('|')
                  .Append(c.FactsText).Append('|').Append(c.GuessesText).Append('|')
                  .Append(c.Likelihood).Append('|').Append(c.HowToCheck).Append('|')
                  .Append(c.StepsText).Append('|').Append(c.Parts).Append('|')
                  .Append(string.Join(",", c.Evidence)).Append('|')
                  .Append(c.FixFinding == null ? "-" : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(c.FixFinding).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            }
            // Selected feedback options get '*', so a change of selection alone counts as a
            // change.
            foreach (var o in m.FeedbackOptions) sb.Append(o.Choice).Append(o.Selected ? "*" : "").Append(',');
            return sb.ToString();
        }

        // ---- AI 묻기 -------------------------------------------------------

        // 올리기를 마친 뒤에 부른다 — 보낸 점검이면 그 점검으로 묻기를 시작한다.
        private void NoteUploadedForAi()
        {
            // 묻던 점검이 더는 보낸 것이 아니면 진단을 버린다.
            if (_aiTarget.LostAsking(_session.WasSent))
            {
                // The poll is stopped before the reset so no answer for the dropped scan lands
                // after the fields are cleared.
                StopAiWatch();
                ResetAi();
            }
            var id = _aiTarget.AfterUpload(_session.WasSent);
            if (id != null)
            {
                StartAiWatch(id);
                return;
            }
            // 앞 연결로 보낸 점검이면 안내만 남긴다.
            if (_aiView == null && _aiTarget.ShownSentEarlier(_session.WasSent, _session.WasSentEver))
                _aiNote = "앞 연결로 올라간 점검입니다 — 진단은 휴대폰에서 보세요";
        }

        /// <summary>
        /// Clears everything tied to one target's diagnosis. It does not touch _aiTarget or the
        /// poll; callers stop the poll themselves.
        /// </summary>
        private void ResetAi()
        {
            _aiView = null;
            _aiNote = null;
            _aiExpanded = false;
            _aiAutoOpened = false;
            _aiOtherOpen = false;
            _aiOtherText = "";
            _aiOtherTouched = false;
            _aiFeedbackNote = null;
        }

        // 그 점검의 AI 진단을 묻기 시작한다.
        private void StartAiWatch(string scanId)
        {
            // StopAiWatch bumps _aiGen and cancels the old poll, then the next line bumps it
            // again. For example, 4 becomes 5 in Stop and 6 here, so callbacks holding 4 or 5 are
            // ignored.
            StopAiWatch();
            int gen = ++_aiGen;
            var cts = new System.Threading.CancellationTokenSource();
            _aiCts = cts;
            // The waiting note is shown only before the first view arrives, so a diagnosis already
            // on screen stays visible.
            if (_aiView == null) _aiNote = "AI 진단 상태를 묻는 중…";
            // 답은 Progress 가 화면 스레드로 넘긴다.
            var rep = new Progress<DiagnosisAnswer>(a => OnAiAnswer(gen, a));
            Log.Write("AI 진단 묻기", "시작");
            Refresh();
            // Not awaited; WatchAiAsync catches its own exceptions and reports back through
            // Refresh.
            _ = WatchAiAsync(scanId, gen, cts, rep);
        }

        private async System.Threading.Tasks.Task WatchAiAsync(string scanId, int gen,
            System.Threading.CancellationTokenSource cts,
            IProgress<DiagnosisAnswer> rep)
        {
            AiStop reason;
            try
            {
                // AiWatch.Run polls on a thread-pool thread with the real wait and clock, pushing
                // each answer through rep until it returns a stop reason.
                reason = await System.Threading.Tasks.Task.Run(() => AiWatch.Run(
                    () => _session.AskDiagnosis(scanId),
                    d => rep.Report(d), AiWatch.RealWait,
                    () => DateTime.UtcNow, cts.Token));
            }
            catch (Exception ex)
            {
                Log.Write("AI 진단 묻기", "멈춤: " + ex.GetType().Name);
                // Any exception ends the poll as if it had been cancelled, after logging only the
                // exception type name.
                reason = AiStop.Cancelled;
            }
            cts.Dispose();
            // A newer start or a Stop changed _aiGen, so this finished poll must not clear _aiCts
            // or the notes that now belong to another poll.
            if (gen != _aiGen) return; // 그사이 새 묻기가 시작됐다
            _aiCts = null;
            if (reason == AiStop.TimeLimit) _aiNote = "15분 동안 답이 끝나지 않아 묻기를 멈췄습니다 — 결과는 휴대폰에서 보세요";
            else if (reason == AiStop.EndState && _aiView != null
                     && (_aiNote == "서버에 연결하지 못해 다시 묻는 중…"
                         || _aiNote == "서버가 지금 답하지 못해 다시 묻는 중…")) _aiNote = null;
            Log.Write("AI 진단 묻기", "멈춤 - " + reason);
            Refresh();
        }

        private void OnAiAnswer(int gen, DiagnosisAnswer a)
        {
            // Drops answers from an older poll and null reports.
            if (gen != _aiGen || a == null) return; // 지난 묻기의 답
            // The clock offset is taken even from failed answers so the elapsed time stays
            // aligned.
            if (a.ClockOffset.HasValue) _aiClockOffset = a.ClockOffset.Value;
            if (a.Ok && a.View != null)
            {
                _aiView = a.View;
                _aiNote = null;
                // The other-cause text may be refilled from the server's saved reply unless the
                // user has typed since.
                _aiOtherText = AiPanel.OtherTextAfterAnswer(_aiOtherText, _aiOtherTouched, a.View);
                // 답이 처음 오면 한 번 펼친다.
                if (!_aiAutoOpened && a.View.Answer != null)
                {
                    _aiExpanded = true;
                    _aiAutoOpened = true;
                }
            }
            else _aiNote = AiPanel.NoteFor(a);
            Refresh();
        }

        // 화면을 떠날 때(창 닫기·다시 점검) 부른다.
        public void StopAiWatch()
        {
            // Bumping the generation first makes any answer already queued on the UI thread be
            // ignored.
            _aiGen++;
            var c = _aiCts;
            _aiCts = null;
            // The catch covers a token source that was already disposed.
            if (c != null) { try { c.Cancel(); } catch (System.ObjectDisposedException) { } }
            SyncAiTick();
            // Raised directly because the timer has stopped and will no longer raise them.
            Raise("AiElapsedText"); Raise("HasAiElapsed");
        }

        // 다른 원인은 글 칸을 열기만 하고, 나머지는 곧 보낸다.
        public async System.Threading.Tasks.Task ChooseFeedbackAsync(string choice)
        {
            // Choosing "other" only opens the text box; nothing is sent until
            // SendOtherFeedbackAsync.
            if (choice == "other")
            {
                // 이미 보낸 다른 원인 글이 있으면 처음 열 때 채운다.
                if (!_aiOtherOpen && string.IsNullOrEmpty(_aiOtherText)
                    && _aiView != null && _aiView.Feedback != null
                    && _aiView.Feedback.Choice == "other")
                    _aiOtherText = _aiView.Feedback.OtherText ?? "";
                _aiOtherOpen = true;
                _aiFeedbackNote = null;
                Refresh();
                return;
            }
            await SendFeedbackAsync(choice);
        }

        // 회신 지우기 — 서버의 회신을 지운다.
        public async System.Threading.Tasks.Task ClearFeedbackAsync()
        {
            // A null choice means removing the reply stored on the server.
            await SendFeedbackAsync(null);
        }

        // 다른 원인 글을 보낸다.
        public System.Threading.Tasks.Task SendOtherFeedbackAsync()
        {
            return SendFeedbackAsync("other");
        }

        // 닫기 — 글을 지우고 단추로 돌아간다.
        public void CloseOther()
        {
            // Also resets the touched flag, so later answers may refill the text.
            _aiOtherOpen = false;
            _aiOtherText = "";
            _aiOtherTouched = false;
            _aiFeedbackNote = null;
            Refresh();
        }

        // 회신 하나를 보낸다 — 보내는 중이면 다시 보내지 않는다.
        private async System.Threading.Tasks.Task SendFeedbackAsync(string choice)
        {
            // The target is captured before any await. It is compared again afterwards to notice a
            // switch to another scan.
            var scanId = _aiTarget.Asking;
            if (scanId == null || _aiSending) return;
            // 보낼 수 있는지 먼저 살핀다.
            var other = choice == "other" ? (_aiOtherText ?? "").Trim() : null;
            object wire;
            string block;
            // CheckFeedback turns the choice into its wire value or gives a blocking reason. When
            // blocked, the reason is shown and nothing is sent.
            if (!AiPanel.CheckFeedback(choice, other, out wire, out block))
            {
                _aiFeedbackNote = block;
                Refresh();
                return;
            }
            // Set before the first await, so AiCanSend turns false and a second click returns at
            // the guard.
            _aiSending = true;
            _aiFeedbackNote = "회신을 보내는 중…";
            Refresh();
            DiagnosisAnswer fresh = null;
            AiFeedbackResult r;
            try
            {
                // Sending and re-asking happen on one thread-pool task, so the fresh view already
                // reflects the reply just saved.
                r = await System.Threading.Tasks.Task.Run(() =>
                {
                    var x = _session.SendAiFeedback(scanId, wire, other);
                    // 보낸 뒤 진단을 다시 받아 둔다.
                    if (x.Ok) fresh = _session.AskDiagnosis(scanId);
                    return x;
                });
            }
            catch (Exception ex)
            {
                Log.Write("AI 회신", "실패: " + ex.GetType().Name);
                // An exception becomes a fresh AiFeedbackResult, and only the exception type name
                // is logged.
                r = new AiFeedbackResult();
            }
            _aiSending = false;
            // 그사이 다른 점검으로 넘어갔으면 손대지 않는다.
            if (scanId != _aiTarget.Asking) { Refresh(); return; }
            if (r.Ok)
            {
                _aiFeedbackNote = choice == null ? "회신을 지웠습니다" : "회신을 저장했습니다";
                // Yes/no choices close the text box, and clearing also empties the text. An
                // "other" reply keeps its text on screen.
                if (choice != "other")
                {
                    // 맞다/어긋나요 — 다른 원인 글 칸은 닫아요.
                    _aiOtherOpen = false;
                    if (choice == null) _aiOtherText = "";
                }
                // Reset so the fresh view below, or a later answer, may set the text again.
                _aiOtherTouched = false;
                if (fresh != null && fresh.Ok && fresh.View != null)
                {
                    _aiView = fresh.View;
                    _aiOtherText = AiPanel.OtherTextAfterAnswer(_aiOtherText, _aiOtherTouched, fresh.View);
                    // 묻는 중 문구가 남아 있으면 지운다.
                    if (_aiNote == "AI 진단 상태를 묻는 중…"
                        || _aiNote == "서버에 연결하지 못해 다시 묻는 중…"
                        || _aiNote == "서버가 지금 답하지 못해 다시 묻는 중…")
                        _aiNote = null;
                }
            }
            else _aiFeedbackNote = r.Status == 401 ? "연결이 끝났습니다 — 이 진단은 휴대폰에서 보세요" : AiTexts.FeedbackFailed(r.Error);
            Refresh();
        }

        public PairSession Session { get { return _session; } }
        public string PairButtonText { get { return UploadTexts.PairButtonText(_session.IsPaired); } }
        // 연결하기는 다른 일을 하지 않을 때에만 누를 수 있어요.
        public bool CanPair { get { return ScreenState.CanPair(_busy, DataDir.FixingLocked); } }
        public string PairTip { get { return ScreenState.PairTip(_busy, DataDir.FixingLocked, DataDir.FixingLockedReason, _session.IsPaired); } }
        public void NotePairChanged()
        {
            // A new or changed pairing can change which scan counts as sent, so the AI target is
            // re-evaluated before the refresh.
            NoteUploadedForAi();
            Refresh();
        }

        public string LockBanner
        {
            get { return ScreenState.LockBanner(_checkOnly, IsLocked, LockReason); }
        }
        public bool HasLockBanner { get { return LockBanner != null; } }
        /// <summary>
        /// Fixing is locked either by the global data-folder lock or by a failed undo store.
        /// </summary>
        private bool IsLocked { get { return DataDir.FixingLocked || _storeFailed; } }
        private string LockReason
        {
            // The global lock's reason wins over the store failure reason when both apply.
            get { return DataDir.FixingLocked ? DataDir.FixingLockedReason : _storeFailedReason; }
        }

        public string Status { get { return _status; } }
        public bool HasStatus { get { return !string.IsNullOrEmpty(_status); } }

        public string CollectorNote
        {
            get
            {
                if (_result == null || _result.CollectorErrors == null || _result.CollectorErrors.Count == 0)
                    return null;
                // Trailing periods are trimmed before joining with a middle dot, so ["A.", "B"]
                // becomes "A · B" after the prefix.
                return "일부는 살피지 못했습니다 — " + string.Join(" · ",
                    _result.CollectorErrors.Select(s => s.TrimEnd('.')));
            }
        }
        public bool HasCollectorNote { get { return CollectorNote != null; } }

        // ---- 느림 재기 ----------------------------------------------------
        public PerfGate Perf { get { return _perf; } }
        public bool ShowPerfStrip { get { return _perf.IsMeasuring; } }
        public string PerfText
        {
            get
            {
                var run = _perf.Current;
                // Null hides the strip text when there is no run or it has finished.
                if (run == null || !run.IsMeasuring) return null;
                // A stop request outranks both the countdown and the upload-wait text.
                if (run.StopRequested) return "느림 재기를 멈추는 중…";
                if (!_perfUploadWaiting) return PerfTexts.Measuring(run.SecondsLeft);
                return PerfTexts.UploadWaits(run.SecondsLeft);
            }
        }
        public bool CanStopPerf { get { var run = _perf.Current; return run != null && run.IsMeasuring && !run.StopRequested; } }
        public string PerfStopText { get { return "그만 재기"; } }
        public string PerfStopTip { get { return "느림 재기만 멈춥니다 — 점검 결과는 그대로이고, 그때까지 잰 만큼 함께 올라갑니다"; } }
        public void StopPerf() { _perf.StopMeasuring(); RaisePerf(); }
        private void RaisePerf()
        {
            Raise("ShowPerfStrip"); Raise("PerfText"); Raise("CanStopPerf");
            // ProgressText depends on the measurement only while an upload is waiting, so it is
            // raised only then.
            if (_perfUploadWaiting) Raise("ProgressText");
        }

        // ---- 요약 카드 ----------------------------------------------------
        private SummaryCounts Counts { get { return ScreenState.Summarize(_current, _handled, _result == null ? null : _result.UnreadCategories); } }
        /// <summary>
        /// Each card shows "-", and each note an empty string, until the first result exists.
        /// </summary>
        public string DangerText { get { if (!_hasResult) return "-"; return Counts.DangerText; } }
        public string CautionText { get { if (!_hasResult) return "-"; return Counts.CautionText; } }
        public string AdwareText { get { if (!_hasResult) return "-"; return Counts.AdwareText; } }
        public string PrinterText { get { if (!_hasResult) return "-"; return Counts.PrinterText; } }

        public string DangerNote { get { if (!_hasResult) return ""; return Counts.DangerNote; } }
        public string CautionNote { get { if (!_hasResult) return ""; return Counts.CautionNote; } }
        public string AdwareNote { get { if (!_hasResult) return ""; return Counts.AdwareNote; } }
        public string PrinterNote { get { if (!_hasResult) return ""; return Counts.PrinterNote; } }

        // ---- 카드로 걸러 보기·줄 펼쳐 보기 --------------------------------
        public bool CanFilter { get { return _hasResult; } }
        public SummaryCard Filter { get { return _filter; } }
        public bool DangerSelected { get { return _filter == SummaryCard.Danger; } }
        public bool CautionSelected { get { return _filter == SummaryCard.Caution; } }
        public bool AdwareSelected { get { return _filter == SummaryCard.Adware; } }
        public bool PrinterSelected { get { return _filter == SummaryCard.Printer; } }
        public string DangerCardTip { get { return DetailTexts.CardTip(SummaryCard.Danger, DangerSelected); } }
        public string CautionCardTip { get { return DetailTexts.CardTip(SummaryCard.Caution, CautionSelected); } }
        public string AdwareCardTip { get { return DetailTexts.CardTip(SummaryCard.Adware, AdwareSelected); } }
        public string PrinterCardTip { get { return DetailTexts.CardTip(SummaryCard.Printer, PrinterSelected); } }
        // 거르기는 보이는 줄만 바꾼다.
        public bool ShowFilterBand { get { return ShowList && _filter != SummaryCard.None; } }
        public string FilterBandText { get { return DetailTexts.FilterBand(_filter, _visibleRows.Count); } }
        public string ShowAllText { get { return "모두 보기"; } }
        /// <summary>
        /// When the filter leaves no rows, this notice takes the grid's place.
        /// </summary>
        public bool ShowFilterEmpty { get { return ShowFilterBand && _visibleRows.Count == 0; } }
        public bool ShowRowsGrid { get { return ShowList && !ShowFilterEmpty; } }
        public string FilterEmptyText { get { return "해당하는 항목이 없습니다"; } }

        public void ToggleFilter(SummaryCard card)
        {
            // Filtering needs a result; before one exists the click does nothing.
            if (!CanFilter) return;
            // ScreenState.NextFilter decides the new filter from the old one and the clicked card.
            _filter = ScreenState.NextFilter(_filter, card);
            UpdateVisibleRows();
            Refresh();
        }

        public void ClearFilter()
        {
            // Returns early when no filter is set, avoiding a needless refresh.
            if (_filter == SummaryCard.None) return;
            _filter = SummaryCard.None;
            UpdateVisibleRows();
            Refresh();
        }

        private void UpdateVisibleRows()
        {
            // Visible rows are recomputed from all rows, current findings and handled ids under
            // the filter.
            _visibleRows = ScreenState.FilterRows(_rows, _current, _handled, _filter);
            // 거르기에서 뺀 줄은 펼쳐 두지 않아요.
            if (_expanded != null && !_visibleRows.Contains(_expanded))
            {
                _expanded.Expanded = false;
                _expanded = null;
            }
        }

        // ---- 줄 펼쳐 보기 -------------------------------------------------
        private void SetRows(List<RowView> rows)
        {
            // 펼친 줄은 새 목록에서 같은 항목으로 다시 찾아 펼친다.
            var keep = _expanded == null ? null : _expanded.FindingId;
            // The old row is collapsed before being replaced, so it does not stay flagged as
            // expanded.
            if (_expanded != null) _expanded.Expanded = false;
            _expanded = null;
            _rows = rows ?? new List<RowView>();
            UpdateVisibleRows();
            if (keep != null)
            {
                // The search runs only over visible rows, so a row now hidden by the filter stays
                // collapsed.
                var again = _visibleRows.FirstOrDefault(r => r.FindingId == keep);
                if (again != null)
                {
                    Expand(again);
                    var fn = ExpandedAgain;
                    // Raised only when a row was re-expanded, handing listeners the new row
                    // object.
                    if (fn != null) fn(again);
                }
            }
        }

        // 펼친 줄을 새 목록의 같은 줄로 다시 펼쳤을 때 알린다.
        public event Action<RowView> ExpandedAgain;

        // 지금 펼친 줄.
        public RowView ExpandedRow { get { return _expanded; } }

        // 같은 줄을 한 번 더 누르면 닫아요 — 펼친 줄은 한 번에 하나만.
        public bool ToggleDetails(RowView row)
        {
            // Returns true only when the given row ends up expanded.
            if (row == null) return false;
            if (ReferenceEquals(_expanded, row))
            {
                row.Expanded = false;
                _expanded = null;
                return false;
            }
            // Only one row is expanded at a time: the previous one is collapsed first.
            if (_expanded != null) _expanded.Expanded = false;
            Expand(row);
            return true;
        }

        private void Expand(RowView row)
        {
            _expanded = row;
            // The detail is built before Expanded is set, so the row is never shown expanded
            // without its detail.
            row.Detail = BuildDetail(row);
            row.Expanded = true;
        }

        private RowDetail BuildDetail(RowView row)
        {
            // Uses the row's own finding and otherwise looks it up by id among the current
            // findings. A row with neither gets a null finding.
            var f = row.Finding ?? (row.FindingId == null ? null
                : _current.FirstOrDefault(x => x != null && x.Id == row.FindingId));
            // Candidates come from the AI panel model, so an expanded row can reflect the current
            // diagnosis.
            return RowDetails.Build(row, f, _ai.Candidates);
        }
        // 펼친 줄의 자세한 내용은 바뀌었을 때에만 다시 짠다.
        private void RefreshExpandedDetail()
        {
            if (_expanded == null) return;
            var fresh = BuildDetail(_expanded);
            // Replaces the detail only when its signature differs, keeping the same object across
            // refreshes that changed nothing for this row.
            if (_expanded.Detail == null || _expanded.Detail.Signature != fresh.Signature)
                _expanded.Detail = fresh;
        }

        public IReadOnlyList<RowView> Rows { get { return _rows; } }
        public IReadOnlyList<RowView> VisibleRows { get { return _visibleRows; } }
        /// <summary>
        /// Replaced by UpdateVisibleRows whenever rows or the filter change.
        /// </summary>
        private List<RowView> _visibleRows = new List<RowView>();

        // ---- 어느 패널 ----------------------------------------------------
        public bool ShowScanPanel { get { return _busy == Busy.Scanning; } }
        public bool ShowFixStrip { get { return ScreenState.FixStripVisible(_busy); } }
        /// <summary>
        /// The fix cancel control needs both the fixing state and a live token source.
        /// </summary>
        public bool ShowFixCancel { get { return _busy == Busy.Fixing && _cts != null; } }

        public string ProgressText
        {
            get
            {
                // 올리기 전 느림 재기를 기다리는 동안에는 그 안내를 보인다.
                if (_busy == Busy.Uploading && _perfUploadWaiting)
                    return PerfTexts.UploadWaitsLead(_perf.SecondsLeft);
                var text = _progressText;
                // During a fix, the text is decorated with the elapsed time of the current item
                // and whether it is a long kind.
                if (_fixClock != null) text = ScreenState.FixStripText(text, _fixLong, _fixClock.Elapsed);
                return text;
            }
        }
        public double ProgressValue { get { return _bar.Value; } }
        public double ProgressMax { get { return _bar.Max; } }
        public bool ProgressKnown { get { return _bar.Known; } }
        public bool ProgressUnknown { get { return !_bar.Known; } }

        /// <summary>
        /// Defaults of -1 give the indeterminate bar for steps whose total is unknown.
        /// </summary>
        private void SetProgress(string text, int done = -1, int total = -1)
        {
            _progressText = text;
            _bar = ScreenState.BarFor(done, total);
            RaiseProgress();
        }
        private void RaiseProgress()
        {
            Raise("ProgressText"); Raise("ProgressValue"); Raise("ProgressMax");
            Raise("ProgressKnown"); Raise("ProgressUnknown");
        }

        // 그 고치기가 오래 걸리는 종류인지.
        private static bool IsLongAt(List<PlannedFix> plan, int i)
        {
            // An out-of-range index or a missing entry or finding counts as not long.
            if (plan == null || i < 0 || i >= plan.Count) return false;
            var p = plan[i];
            return p != null && p.Finding != null && ScreenState.IsLongFix(p.Finding.FixKind);
        }
        // 고치기 한 칸을 시작할 때 경과 시계를 새로 잰다.
        private void StartFixClock(bool isLong)
        {
            // Restarted for every plan item so the elapsed time is per item. The timer is created
            // once and reused.
            _fixLong = isLong;
            _fixClock = Stopwatch.StartNew();
            if (_tick == null)
            {
                _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _tick.Tick += (s, e) =>
                {
                    // The tick stops itself once the clock has been cleared, covering paths that
                    // clear the clock without stopping the timer.
                    if (_fixClock == null) { _tick.Stop(); return; }
                    Raise("ProgressText");
                };
            }
            _tick.Start();
        }
        private void StopFixClock()
        {
            _fixClock = null;
            _fixLong = false;
            // Resetting the index to -1 makes the next report with Done 0 register as a new item
            // and restart the clock.
            _fixIndex = -1;
            if (_tick != null) _tick.Stop();
        }

        // 줄 표·안내 칸
        public bool ShowList { get { return _busy != Busy.Scanning && _hasResult; } }
        public bool ShowNothingToFix
        {
            // The "nothing to fix" notice needs no active filter and no failed or guide rows,
            // since those still ask for attention.
            get { return ShowList && _filter == SummaryCard.None && ScreenState.NothingToFixToShow(_current, _handled)
                && !_rows.Any(r => r.Tone == RowTone.Failed || r.Tone == RowTone.Guide); }
        }
        public string NothingToFix
        {
            // Passes the number of collector errors, 0 without a result, so the text can mention
            // steps that could not be checked.
            get { return ScreenState.NothingToFixText(_result == null || _result.CollectorErrors == null ? 0 : _result.CollectorErrors.Count); }
        }
        public string EmptyHint { get { return _emptyHint; } }
        /// <summary>
        /// The hint appears only with no result and outside a scan, as set by failed or cancelled
        /// scans.
        /// </summary>
        public bool ShowEmptyHint { get { return _busy != Busy.Scanning && !_hasResult && _emptyHint != null; } }

        // ---- 그만두기 안내 -------------------------------------------------
        public string CancelNote
        {
            get { return _rechecking ? "다시 점검은 중간에 멈추지 않고 끝까지 합니다" : "그만두기는 지금 하는 고치기가 끝난 뒤에 먹습니다"; }
        }

        // ---- 단추 ---------------------------------------------------------
        private ButtonState Buttons
        {
            get
            {
                // Recomputed on each read from the lock state, the busy state and the current
                // fixable count.
                return ScreenState.Buttons(_checkOnly, IsLocked, LockReason, _busy,
                    ScreenState.Fixable(_current, _handled).Count);
            }
        }
        public bool CanRescan { get { return Buttons.CanRescan; } }
        public bool CanFixAll { get { return Buttons.CanFixAll; } }
        public bool CanFixRow { get { return Buttons.CanFixRow; } }
        public bool CanUndo { get { return Buttons.CanUndo; } }
        /// <summary>
        /// Beyond the button rule, cancelling needs a token source and must not be in the recheck
        /// phase.
        /// </summary>
        public bool CanCancel { get { return Buttons.CanCancel && _cts != null && !_rechecking; } }
        public bool CanOpenMenu { get { return Buttons.CanOpenMenu; } }

        public string FixAllTip { get { return Buttons.FixAllTip; } }
        public string FixRowTip { get { return Buttons.FixRowTip; } }
        public string UndoTip { get { return Buttons.UndoTip; } }

        public Busy Busy { get { return _busy; } }
        public List<Finding> FixableFindings { get { return ScreenState.Fixable(_current, _handled); } }

        private bool EnterBusy(Busy b, string progress, int done = -1, int total = -1)
        {
            // When the gate refuses, nothing is reset and the caller must return.
            if (!_gate.TryEnter(b)) return false;
            _cancelling = false;
            _rechecking = false;
            // Fields are set directly and then published together by Refresh, rather than one
            // raise per field.
            _progressText = progress;
            _bar = ScreenState.BarFor(done, total);
            Refresh();
            return true;
        }
        private void LeaveBusy(Busy mine)
        {
            // Released before the progress is cleared, so the refresh that follows already sees
            // the Idle state.
            _gate.Release(mine);
            ClearProgress();
            Refresh();
        }
        private void ClearProgress()
        {
            _progressText = null;
            _bar = ScreenState.BarFor(-1, -1);   // 모르는 진행을 0%로 보여 주지 않는다
            StopFixClock();
            _cancelling = false;
            _rechecking = false;
        }

        public void SetStatus(string text) { _status = text; Raise("Status"); Raise("HasStatus"); }

        /// <summary>
        /// Sets _cancelling so the progress handlers drop later reports. During a fix, the item
        /// already running still finishes.
        /// </summary>
        public void Cancel()
        {
            // The cts stays bound to the in-flight task; canceling it only ends that task. It
            // touches no pending file, so a wrong (previous-state) cts can never cancel a newer
            // scan's work. The ct the task observes is immutable.
            var cts = _cts;
            if (cts != null && _busy != Busy.Idle && !_rechecking)
            {
                try { cts.Cancel(); } catch (ObjectDisposedException) { }   // 이미 끝난 쪽 — 놔 둬요
                _cancelling = true;   // 진행 문구도 "그만두는 중"으로 바뀐다
                // Fixing gets a longer stopping text that says the current fix will complete
                // first.
                _progressText = _busy == Busy.Fixing ? "그만두는 중 — 지금 하는 고치기가 끝나면 멈춥니다" : "그만두는 중";
                Raise("ProgressText");   // 문구만 바꾼다 — Busy 는 안 바뀌니 ShowFixStrip 은 그대로예요
            }
        }

        /// <summary>
        /// Returns at once when another job is running. The steps are built fresh for each scan.
        /// </summary>
        public async System.Threading.Tasks.Task StartScanAsync()
        {
            if (_busy != Busy.Idle) return;
            var steps = _steps();
            _cts = new System.Threading.CancellationTokenSource();
            var ct = _cts.Token;
            SetStatus(null);
            // The progress starts as 0 of steps.Count with a known total.
            if (!EnterBusy(Busy.Scanning, ScreenState.ScanProgressText(0, steps.Count, null), 0, steps.Count)) return;
            // 점검하는 동안에는 AI 묻기를 멈춘다.
            if (_aiCts != null)
            {
                StopAiWatch();
                _aiPausedByScan = true;
            }
            var progress = new Progress<(int Done, int Total, string Label)>(p =>
            {
                // 그만둔 뒤에 온 진행 글은 버린다.
                if (_cancelling) return;
                SetProgress(ScreenState.ScanProgressText(p.Done, p.Total, p.Label),
                            p.Done, p.Total);   // 모르는 합은 (-1,-1) → 0%로 안 보인다
            });
            // Any measurement left over from an earlier scan is stopped before a new one starts.
            _perf.StopMeasuring();
            // Completes when the measurement's after-work is finished. Three paths complete it:
            // here when there is no run, FinishPerfAsync's finally, or the continuation in this
            // method's finally.
            var scanDone = new System.Threading.Tasks.TaskCompletionSource<bool>();
            var perf = StartPerf(scanDone.Task);
            if (perf == null) scanDone.TrySetResult(true);
            bool perfHandedOff = false;   // 뒤처리를 FinishPerfAsync 쪽에 넘겼나
            try
            {
                ScanResult result = null;
                var failed = false;
                try
                {
                    result = await System.Threading.Tasks.Task.Run(() => Scan.Run(steps, progress, ct, _admin));
                }
                catch (Exception ex)
                {
                    Log.Write("점검", "실패: " + ex.GetType().Name);
                    failed = true;
                }
                // Cancellation is judged by the token, so a scan cancelled late is discarded even
                // if Scan.Run returned a result.
                var cancelled = ct.IsCancellationRequested;

                // 점검이 실패하거나 그만두면 멈춰 둔 AI 묻기를 다시 시작한다.
                if ((failed || cancelled) && _aiPausedByScan)
                {
                    _aiPausedByScan = false;
                    if (_aiTarget.Asking != null) StartAiWatch(_aiTarget.Asking);
                }
                if (failed)
                {
                    // The hint shows only when there is no earlier result; an earlier result stays
                    // on screen.
                    _emptyHint = "점검을 마치지 못했습니다. [다시 점검] 을 눌러 주세요. 같은 일이 반복되면 알려 주세요";
                    LeaveBusy(Busy.Scanning);
                    return;
                }
                if (cancelled)
                {
                    // 멈춘 점검의 결과는 남기지 않습니다 — 이전 화면은 그대로 둬요.
                    if (!_hasResult) _emptyHint = "점검을 그만두었습니다. [다시 점검] 을 눌러 주세요";
                    LeaveBusy(Busy.Scanning);
                    SetStatus("점검을 그만두었습니다" + (_hasResult ? " — 화면은 이전 점검 결과입니다" : ""));
                    Log.Write("점검", "그만둠 - 결과를 남기지 않음");
                    return;
                }
                // The token source is disposed and nulled only on this success path.
                var done = _cts; _cts = null; if (done != null) done.Dispose();

                // If the measurement finished during the scan, its findings are attached before
                // ShowResult, so they appear in the first set of rows.
                var perfEarly = perf != null && perf.Measure.IsCompleted;
                if (perfEarly) AttachPerf(result, perf.Measure.Result);
                ShowResult(result);
                if (perfEarly) NotePerfDone(result, perf, perf.Measure.Result);
                SetProgress("점검 결과를 남기는 중…");
                string saved = null;
                // The save runs through PostScanFlow with the gate and a clear callback. `saved`
                // holds the saved path, or null when saving failed.
                await PostScanFlow.FinishAsync(_gate,
                    async () => { saved = await SavePendingAsync(result); },
                    () => { ClearProgress(); Refresh(); });
                // A measurement still running is handed to FinishPerfAsync, which is not awaited.
                // It attaches the results later and rewrites the saved file.
                if (perf != null && !perfEarly)
                {
                    perfHandedOff = true;
                    FinishPerfAsync(perf, result, saved, scanDone);
                }
            }
            finally
            {
                // Runs on the failed, cancelled and early-finished paths: it stops the run and
                // completes scanDone once Measure has ended.
                if (perf != null && !perfHandedOff)
                {
                    perf.Stop();
                    perf.Measure.ContinueWith(_ => scanDone.TrySetResult(true), TaskScheduler.Default);
                }
                RaisePerf();
            }
        }

        // ---- 느림 재기 ----------------------------------------------------
        // 점검과 함께 느림 재기를 시작한다 — 읽기 틀을 만들지 못하면 건너뛴다.
        private PerfRun StartPerf(System.Threading.Tasks.Task finished)
        {
            IPerfSource source = null;
            try { source = _perfSource(); }
            catch (Exception ex) { Log.Write("느림 재기", "시작하지 못함: " + ex.GetType().Name); }
            if (source == null) return null;
            // Progress<int> is built on the UI thread, so RaisePerf runs there even though reports
            // come from the sampler.
            IProgress<int> report = new Progress<int>(_ => RaisePerf());   // 스레드 풀의 건수를 화면 스레드로
            var run = PerfRun.Start(source, PerfSampler.DefaultDuration, PerfSampler.DefaultInterval, left => report.Report(left), null);
            // A final report of 0 after measuring ends, however it ended, makes the strip refresh
            // and disappear.
            run.Measure.ContinueWith(_ => report.Report(0), TaskScheduler.Default);   // 다 잰 때 줄을 지운다
            _perf.Begin(run, finished);
            Log.Write("느림 재기", "시작");
            return run;
        }

        // 다 잰 뒤 결과에 붙이고, 남긴 점검 파일을 다시 쓴다.
        private async System.Threading.Tasks.Task FinishPerfAsync(
            PerfRun run, ScanResult result, string savedPath, System.Threading.Tasks.TaskCompletionSource<bool> done)
        {
            try
            {
                // Waits for the whole measurement, including a stopped one, which returns what was
                // measured up to then.
                var p = await run.Measure;
                AttachPerf(result, p);
                // 다시 적는 일은 이 점검이 남긴 그 파일로만 해요.
                if (savedPath != null)
                {
                    try
                    {
                        // Overwrite returns false when the file is no longer waiting in the
                        // pending folder, and the log records that.
                        var rewrote = await System.Threading.Tasks.Task.Run(() => PendingStore.Overwrite(savedPath, result));
                        Log.Write("느림 재기", rewrote
                            ? "점검 결과 파일에 다시 저장함"
                            : "점검 결과 파일이 이미 대기함에 없어 다시 저장하지 않음");
                    }
                    catch (Exception ex) { Log.Write("느림 재기", "다시 저장 실패: " + ex.GetType().Name); }
                }
                // Rows are updated before the status note so the count in the note matches the
                // visible rows.
                ShowPerfRows(result);
                NotePerfDone(result, run, p);
            }
            catch (Exception ex) { Log.Write("느림 재기", "뒷일 실패: " + ex.GetType().Name); }
            finally
            {
                // 어느 길로 끝나도 약속을 닫는다.
                done.TrySetResult(true);
                RaisePerf();
            }
        }

        private static int CountPerfRows(ScanResult result)
        {
            // Counts findings whose id starts with "perf:" under ordinal comparison; null findings
            // and null ids are skipped.
            return result.Findings.Count(f => f != null && f.Id != null && f.Id.StartsWith("perf:", StringComparison.Ordinal));
        }

        private static void AttachPerf(ScanResult result, PerfSummary p)
        {
            PerfJudge.Attach(result, p);
            // A null summary is logged as nothing read; otherwise the seconds are logged with no
            // decimals, together with the slow-row count.
            Log.Write("느림 재기", p == null ? "끝 - 하나도 읽지 못함"
                : "끝 (" + p.Seconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                  + "초, 느림 줄 " + CountPerfRows(result).ToString() + "개)");
        }

        // 다 잰 결과를 상태 글로 알린다 — 다른 상태 글이 있으면 덮지 않는다.
        private void NotePerfDone(ScanResult result, PerfRun run, PerfSummary p)
        {
            // No note is shown after a user or fix stop, or when nothing was read.
            if (p == null || run == null || run.StopRequested) return;
            // No note either when a different result is on screen, or when another status is
            // already showing.
            if (!ReferenceEquals(_result, result) || HasStatus) return;
            SetStatus(PerfTexts.Done(CountPerfRows(result)));
        }

        private void ShowPerfRows(ScanResult result)
        {
            // Skips when another result replaced this one while measuring.
            if (!ReferenceEquals(_result, result)) return;   // 그사이 다른 결과가 보인다
            // Re-reads the findings because PerfJudge.Attach changed them, then merges the perf
            // rows into the existing rows together with the handled ids.
            _current = result.Findings ?? new List<Finding>();
            SetRows(ScreenState.WithPerfRows(_rows, _current, _handled));
            Refresh();
        }

        // 올리기 전에 느림 재기가 끝나기를 기다린다.
        private async System.Threading.Tasks.Task WaitPerfBeforeUploadAsync()
        {
            var done = _perf.WhenDone();
            // Returns without showing anything when the measurement is already done.
            if (done.IsCompleted) return;
            _perfUploadWaiting = true;
            RaisePerf();
            try { await done; }
            finally
            {
                // Reset in finally so the wait text cannot stick if the await throws.
                _perfUploadWaiting = false;
                RaisePerf();
                Raise("ProgressText");
            }
        }

        public void ShowResult(ScanResult r)
        {
            // 고친 뒤 다시 점검한 결과가 아니면 AI 진단을 새로 시작한다.
            if (r != null && !r.IsRecheck)
            {
                _aiTarget.NoteShown(r.ScanId, false);
                _aiPausedByScan = false;
                StopAiWatch();
                ResetAi();
            }
            _result = r;
            // A null result leaves an empty list and _hasResult false, which brings back the "-"
            // cards.
            _current = r != null ? (r.Findings ?? new List<Finding>()) : new List<Finding>();
            // Handled ids are refreshed before the rows are built from them.
            _handled.Refresh(_current, r == null ? null : r.UnreadCategories);
            SetRows(ScreenState.Rows(_current, _handled));
            _hasResult = r != null;
            _emptyHint = null;
            Refresh();
        }

        /// <summary>
        /// Returns the saved path, or null after logging and setting a status. The scan path and
        /// the recheck save both use it.
        /// </summary>
        private async System.Threading.Tasks.Task<string> SavePendingAsync(ScanResult r)
        {
            try { return await System.Threading.Tasks.Task.Run(() => PendingStore.Save(r)); }
            catch (Exception ex)
            {
                Log.Write("점검 결과 남기기", "실패: " + ex.GetType().Name);
                SetStatus("점검 결과를 파일로 남기지 못했습니다 (화면의 결과는 그대로입니다)");
                return null;
            }
        }

        public async System.Threading.Tasks.Task RunFixAsync(List<PlannedFix> plan)
        {
            // Ignored while busy or for an empty plan.
            if (_busy != Busy.Idle || plan == null || plan.Count == 0) return;
            // Fixing also needs the undo store to open. On refusal, the status takes the buttons'
            // blocked reason, falling back to a generic text.
            if (_checkOnly || IsLocked || !TryOpenStore())
            {
                SetStatus(Buttons.FixBlockedReason ?? "지금은 고칠 수 없습니다");
                Refresh();
                return;
            }
            // Captured before fixing because a recheck replaces _result, and the report must name
            // the scan that was fixed.
            var scanId = _result == null ? null : _result.ScanId;
            ScanResult rescanned = null;
            // 다시 점검에 쓸 차례는 실행할 때마다 새로 짠다.
            var steps = _steps();
            // The recheck callback runs inside the runner with no cancellation token and marks its
            // result IsRecheck. It is kept in `rescanned` for use after the await.
            var runner = new FixRunner(_makeOps(), _store, _fixers(), recheck =>
            {
                rescanned = Scan.Run(steps, recheck, System.Threading.CancellationToken.None, _admin);
                rescanned.IsRecheck = true;   // 고친 뒤 다시 점검한 결과다
                return rescanned;
            });

            _cts = new System.Threading.CancellationTokenSource();
            var ct = _cts.Token;
            SetStatus(null);
            // The first progress is 0 of plan.Count with the first item's label. _fixIndex 0 then
            // matches the clock started for that item.
            if (!EnterBusy(Busy.Fixing, ScreenState.FixProgressText(0, plan.Count, plan[0].Label), 0, plan.Count)) return;
            _fixIndex = 0;
            StartFixClock(IsLongAt(plan, 0));
            // 고치기를 시작하면 느림 재기를 멈춘다.
            if (_perf.IsMeasuring) { Log.Write("느림 재기", "고치기를 시작해 멈춤"); StopPerf(); }

            var progress = new Progress<(int Done, int Total, string Label)>(p =>
            {
                // 그만두기를 누른 뒤나 다시 점검 중에 온 진행 글은 버린다.
                if (_cancelling || _rechecking) return;
                // Done reaching Total is the final report: the clock stops and the bar shows full.
                if (p.Done >= p.Total) { StopFixClock(); SetProgress(ScreenState.FixProgressText(p.Total, p.Total, null), p.Total, p.Total); return; }
                // A new index restarts the clock for that item. For example, with 3 items, a
                // report with Done 1 moves the index from 0 to 1 and times plan[1] with its own
                // long flag.
                if (p.Done != _fixIndex) { _fixIndex = p.Done; StartFixClock(IsLongAt(plan, p.Done)); }
                SetProgress(ScreenState.FixProgressText(p.Done, p.Total, p.Label), p.Done, p.Total);
            });
            // The first recheck report switches to recheck mode: cancelling is turned off, the
            // clock stops and the cancel note changes. Later reports only update the text.
            var recheckProgress = new Progress<(int Done, int Total, string Label)>(p =>
            {
                if (!_rechecking)
                {
                    _rechecking = true;
                    _cancelling = false;
                    StopFixClock();
                    Raise("CanCancel");
                    Raise("CancelNote");
                }
                SetProgress(ScreenState.RecheckProgressText(p.Done, p.Total, p.Label), p.Done, p.Total);
            });
            List<FixResult> results = null;
            try
            {
                results = await System.Threading.Tasks.Task.Run(() =>
                    runner.Run(plan, progress, ct, recheckProgress));
            }
            catch (Exception ex) { Log.Write("고치기", "실행이 멈춤: " + ex.GetType().Name); }

            // Disposed on every path, including when the runner threw.
            var done = _cts; _cts = null; if (done != null) done.Dispose();

            // Null results mean the runner threw. The busy state is released and the user is told
            // to recheck.
            if (results == null)
            {
                LeaveBusy(Busy.Fixing);
                SetStatus("고치는 중 문제가 생겨 멈췄습니다. [다시 점검] 으로 지금 상태를 확인해 주세요");
                return;
            }
            // 다시 점검한 결과로 처리 표를 새로 맞춘 뒤 이번 고치기를 더한다.
            if (rescanned != null)
                _handled.Refresh(rescanned.Findings, rescanned.UnreadCategories);
            _handled.AddFromRun(plan, results);
            // Rows come from the old rows, the plan, the results and, when present, the recheck
            // findings.
            var rows = ScreenState.AfterFix(_rows, plan, results, rescanned == null ? null : rescanned.Findings, _handled);
            // After a recheck, it becomes the current result, so summary counts and the fixable
            // list follow the rechecked state.
            if (rescanned != null)   // 다시 점검한 결과를 지금 결과로 삼는다
            {
                _result = rescanned;
                _current = rescanned.Findings ?? new List<Finding>();
            }
            SetRows(rows);
            _hasResult = true;
            var summary = ScreenState.RunSummary(plan, results);
            SetStatus(summary);
            // Called again in case the final progress report never arrived.
            StopFixClock();   // 고치기 끝
            _cancelling = false;
            _rechecking = false;
            SetProgress("고친 결과를 남기는 중…");
            Refresh();

            // 다시 점검 결과 남기기 → 고친 결과 남기기 → 올리기
            await PostFixFlow.RunAsync(_gate,
                async () =>
                {
                    if (rescanned != null) await SavePendingAsync(rescanned);
                },
                () => SaveFixReportAsync(scanId, results, plan),
                () => _session.IsPaired && !DataDir.FixingLocked,
                async () =>
                {
                    // The upload waits for the measurement so the pending scan file may first be
                    // rewritten with its findings.
                    await WaitPerfBeforeUploadAsync();
                    IProgress<(int Done, int Total)> uploadProgress = new Progress<(int Done, int Total)>(u =>
                        SetProgress(UploadTexts.FixUploadingProgress(u.Done, u.Total), u.Done, u.Total));
                    // Sent with CancellationToken.None, so the upload runs to the end once
                    // started, reporting counts through the UI-thread progress.
                    return await System.Threading.Tasks.Task.Run(() =>
                        _session.SendPending(System.Threading.CancellationToken.None,
                            (sent, all) => uploadProgress.Report((sent, all))));
                },
                () =>
                {
                    ClearProgress();
                    Refresh();
                },
                () =>
                {
                    SetProgress("고친 결과를 서버에 올리는 중…");
                    SetStatus(summary + " · 고친 결과를 서버에 올리는 중…");
                },
                (UploadSummary sum) =>
                {
                    var note = UploadTexts.FixUploadNote(sum);
                    SetStatus(note == null ? summary : summary + " · " + note);
                    // After the fix upload, the AI target is re-checked so polling can start for a
                    // scan that has now been sent.
                    NoteUploadedForAi();
                });
        }

        // 고친 결과를 서류로 남긴다 — 이번 고치기가 만든 되돌리기 기록만 함께 넣는다.
        private async System.Threading.Tasks.Task SaveFixReportAsync(string scanId,
            List<FixResult> results, List<PlannedFix> plan)
        {
            try
            {
                // Without a scan id, no report is written and the method returns.
                if (string.IsNullOrEmpty(scanId)) { Log.Write("고친 결과 남기기", "점검 번호를 몰라 남기지 않았습니다"); return; }
                // The store is read into a local before Task.Run, so the background work uses the
                // store current at that moment.
                var store = _store;
                await System.Threading.Tasks.Task.Run(() =>
                {
                    // Collects the undo ids this run produced, compared ordinally. Only those
                    // records are taken from the store, and an empty set skips the store read.
                    var ids = new HashSet<string>(
                        results.Where(x => x != null && x.UndoId != null).Select(x => x.UndoId),
                        StringComparer.Ordinal);
                    var undos = store == null || ids.Count == 0
                        ? new List<UndoRecord>()
                        : store.List().Where(u => ids.Contains(u.Id)).ToList();
                    // The report also carries the last 80 log lines.
                    FixReportStore.Save(UploadBuilder.FromFixes(scanId, results, plan, undos, Log.Tail(80)));
                });
            }
            catch (Exception ex) { Log.Write("고친 결과 남기기", "실패: " + ex.GetType().Name); }
        }

        public UndoAccess OpenUndo()
        {
            // Same gating as fixing. The reason is computed as if idle with zero fixable, so only
            // the check-only and lock reasons apply.
            if (_checkOnly || IsLocked || !TryOpenStore())
                return new UndoAccess { BlockedReason = ScreenState.Buttons(_checkOnly, IsLocked, LockReason, Busy.Idle, 0).FixBlockedReason };
            // An undo never rechecks; the runner's recheck callback returns an empty list.
            var runner = new FixRunner(_makeOps(), _store, _fixers(), () => new List<Finding>());
            return new UndoAccess { Store = _store, Runner = runner };
        }

        public void NoteUndone(int count)
        {
            // A count of zero or less changes nothing.
            if (count <= 0) return;
            // 되돌렸으니 처리 표를 비우고 줄을 새로 짠다.
            _handled.Clear();
            // Handled ids are cleared entirely and rows rebuilt from the same findings, since
            // undone items are no longer known to be handled.
            SetRows(ScreenState.Rows(_current, _handled));
            Refresh();
            SetStatus(count.ToString() + "건 되돌림 — [다시 점검] 으로 확인해 주세요");
        }

        // 되돌리기 저장소는 필요할 때 연다.
        private bool TryOpenStore()
        {
            // Returns the cached store, or false at once after an earlier failure, so opening is
            // tried at most until it first fails.
            if (_store != null) return true;
            if (_storeFailed) return false;
            try { _store = _openStore(); return true; }
            catch (Exception ex)
            {
                // 저장소를 열 수 없으면 되돌릴 길을 먼저 잃지 않도록 고치기를 그 자리에서 막습니다.
                Log.Write("되돌리기 저장소 열기", "실패: " + ex.GetType().Name);
                _storeFailed = true;
                // The global lock's reason is preferred when it is set; otherwise a fixed message
                // about the program data folder is used.
                _storeFailedReason = DataDir.FixingLocked
                    ? DataDir.FixingLockedReason
                    : "프로그램 자료 폴더가 안전하지 않아 고치기를 잠갔습니다. 프로그램을 다시 받아 실행해 주세요.";
                return false;
            }
        }
    }
}
