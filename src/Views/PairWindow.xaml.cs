/*
 * Pairs this PC with a phone through a six-digit code and then uploads pending check results, all
 * in one window that switches between an Enter step and a Preview step. The constructor picks the
 * starting step from whether the session is already paired. Connecting, collecting a preview and
 * sending each run on a worker through Task.Run, and every await is followed by checks of _closed
 * and of the flags (_connecting, _uploading, _waitingPerf, _stopping) that decide what the
 * buttons, Escape and closing do. Before sending, an upload may wait for the slowness measurement
 * to finish, collect the preview again, and stop to ask for a new confirmation if the content
 * changed. Guarded wraps the async button and load handlers and restores a usable state if an
 * exception escapes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PCSolver.Core;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;

namespace PCSolver.Views
{
    // 휴대폰 합류: "휴대폰과 연결" 을 두 화면으로 나눈다. 첫 화면은 6자리 코드 하나만 받아
    // 연결하고, 연결이 되면 같은 창이 다음 화면(올릴 것 보기 → 올리기)으로 바뀐다.
    //
    // 느림 재기(PerfGate)가 도는 동안에도 올리기를 누를 수 있다 — 재기가 끝나길 기다린 뒤
    // 올릴 내용을 다시 모으고, 보여 주던 것과 달라졌으면 다시 확인을 받는다.
    public partial class PairWindow : FluentWindow
    {
        /// <summary>
        /// Chooses which panel is visible and whether the primary button connects or uploads (see
        /// OnPrimary).
        /// </summary>
        private enum Step { Enter, Preview }

        // 상태 문구 색은 한 번만 만들어 얼린다.
        private static readonly Brush ErrorBrush = Frozen(0xD1, 0x34, 0x38);
        /// <summary>
        /// Used only when an upload ends with no failures and no cancellation.
        /// </summary>
        private static readonly Brush GoodBrush = Frozen(0x10, 0x7C, 0x10);

        /// <summary>
        /// Freezing makes the brush read-only, so one static instance can be shared by every
        /// window.
        /// </summary>
        private static Brush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private readonly PairSession _session;
        /// <summary>
        /// Called after a successful connect and after every upload attempt; defaults to a no-op so
        /// callers never need a null check.
        /// </summary>
        private readonly Action _changed;
        /// <summary>
        /// May be null; PerfPending is then always false and uploads never wait for a measurement.
        /// </summary>
        private readonly PerfGate _perf;

        private Step _step;     // 첫 화면/연결된 뒤
        private bool _connecting;
        private bool _uploading;        // 올릴 내용 다시 모으기·발송 구간
        private bool _waitingPerf;      // 느림 재기가 끝나길 기다리는 동안 — 버튼 문구를 "그만 재기" 로 바꾼다
        /// <summary>
        /// Set from the value ApplyPreview receives; UploadAsync collects again when it is true,
        /// even if measuring has since finished.
        /// </summary>
        private bool _previewPerfPending; // 보여 주는 미리 보기를 느림 재기가 끝나기 전에 모았는가 — 발송 때 다시 모은다
        /// <summary>
        /// Set by Stop so that progress and wait messages do not overwrite the "stopping" text.
        /// </summary>
        private bool _stopping;
        /// <summary>
        /// Set only once a close is actually allowed; async methods check it after each await and
        /// return without touching the closed window.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// A new source is created for each upload and disposed in EndUpload.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// The last preview put on screen; UploadAsync refuses to run while it is null or has
        /// nothing to upload.
        /// </summary>
        private UploadPreview _preview;

        public PairWindow(PairSession session, Action changed = null, PerfGate perf = null)
        {
            InitializeComponent();
            _session = session;
            _changed = changed ?? (() => { });
            _perf = perf;
            Title = "휴대폰과 연결";
            TitleBar.Title = Title;
            AutomationProperties.SetName(CodeBox, "6자리 번호");
            CodeNote.Text = "번호는 10분 동안만 쓸 수 있고, 한 번 쓰면 끝납니다. 공백이나 하이픈이 섞여 있어도 괜찮습니다";
            ReenterButton.Content = "번호 다시 넣기";
            AlsoHeading.Text = "목록 말고도 함께 올라가는 것";
            ScrubText.Text = "사용자 폴더 이름은 <사용자> 로 바꿔 올립니다. 모든 개인정보를 걸러 낸다고 보장하지는 않습니다";

            // 창 크기: 바닥 버튼이 잘리지 않게 작업 영역 안으로 누른다.
            var area = SystemParameters.WorkArea;
            // Clamp to the work area. For example, with a 728-pixel-high work area and an 800
            // designed height, Height becomes 728 and MinHeight is lowered to at most 728 so the
            // minimum never exceeds the clamped size.
            Width = Math.Min(Width, area.Width);
            Height = Math.Min(Height, area.Height);
            MinWidth = Math.Min(MinWidth, Width);
            MinHeight = Math.Min(MinHeight, Height);

            CodeBox.PreviewTextInput += OnCodeTyping;
            PreviewKeyDown += OnWindowKeyDown;

            // Already paired: skip the code step and collect the preview once the window has
            // loaded, through Guarded so a failure shows a message.
            if (_session.IsPaired)
            {
                ShowPreviewLayout();
                Loaded += async (s, e) => await Guarded(LoadPreviewAsync);
            }
            else
            {
                ShowEnter();
                Loaded += (s, e) => CodeBox.Focus();
            }
        }

        // ---------------------------------------------------------------- 1단계: 연결
        private void ShowEnter()
        {
            _step = Step.Enter;
            EnterPanel.Visibility = Visibility.Visible;
            PreviewPanel.Visibility = Visibility.Collapsed;
            HeadText.Text = "휴대폰 PC해결사에서 [새 점검] 을 누르면 나오는 6자리 번호를 넣어 주세요";
            UploadBar.Visibility = Visibility.Collapsed;
            ReenterButton.Visibility = Visibility.Collapsed;
            PrimaryButton.Content = "연결";
            PrimaryButton.IsEnabled = true;
            SecondaryButton.Content = "닫기";
            SecondaryButton.IsEnabled = true;
            CodeBox.IsEnabled = true;
            // Clears any message and its colour left from an earlier connect or upload.
            ShowMessage(null);
        }

        // 이 칸에는 PairCode.IsAllowedTyping 이 들이는 글자만 타이핑으로 받는다.
        // 붙여넣은 값은 연결할 때 TryNormalize 가 한 번 더 본다.
        private void OnCodeTyping(object sender, TextCompositionEventArgs e)
        {
            // Handled set to true drops the whole composed text when any single character fails
            // the check.
            e.Handled = !e.Text.All(PairCode.IsAllowedTyping);
        }

        // 번호로 연결한다. 성공하면 같은 창이 올릴 것 화면으로 바뀐다.
        private async Task ConnectAsync()
        {
            // Ignores repeated clicks and clicks during an upload.
            if (_connecting || _uploading) return;
            // A malformed code is reported locally and no connection is attempted.
            if (!PairCode.TryNormalize(CodeBox.Text, out var code, out var problem))
            {
                ShowMessage(problem, ErrorBrush);
                CodeBox.Focus();
                return;
            }
            _connecting = true;
            PrimaryButton.IsEnabled = false;
            CodeBox.IsEnabled = false;
            ShowMessage("연결하는 중…");

            PairResult result = null;
            try
            {
                // 연결은 창 스레드 밖에서 한다.
                result = await Task.Run(() => _session.Connect(code));
            }
            catch (Exception error)
            {
                // Only the exception type is logged; result stays null and is treated below as a
                // generic failure.
                Log.Write("휴대폰과 연결 창", "연결 실패: " + error.GetType().Name);
            }
            // Cleared before the result is inspected, so a failed attempt can be retried at once.
            _connecting = false;

            // A null result means an exception was thrown; a result that is not Ok carries its own
            // error text to show.
            if (result == null || !result.Ok)
            {
                PrimaryButton.IsEnabled = true;
                CodeBox.IsEnabled = true;
                ShowMessage(result == null ? "연결하는 중 문제가 생겼습니다. 잠시 뒤 다시 눌러 주세요" : result.Error, ErrorBrush);
                CodeBox.Focus();
                return;
            }

            // On success, clear the code, notify the owner, switch this window to the preview
            // layout and start collecting.
            CodeBox.Clear();
            _changed();
            ShowPreviewLayout();
            await LoadPreviewAsync();
        }

        // ---------------------------------------------------------------- 2단계: 올릴 것 보기
        private void ShowPreviewLayout()
        {
            // Resets every preview element. The primary button stays disabled until ApplyPreview
            // enables it from HasAnythingToUpload.
            _step = Step.Preview;
            EnterPanel.Visibility = Visibility.Collapsed;
            PreviewPanel.Visibility = Visibility.Visible;
            HeadText.Text = ScreenState.PairTargetLine(_session.Pair);
            SummaryText.Text = "";
            SummaryText.Visibility = Visibility.Collapsed;
            NotesText.Text = "";
            NotesText.Visibility = Visibility.Collapsed;
            AlsoList.ItemsSource = null;
            AlsoBox.Visibility = Visibility.Collapsed;
            PreviewList.ItemsSource = null;
            PreviewCard.Visibility = Visibility.Collapsed;
            UploadBar.Visibility = Visibility.Collapsed;
            ReenterButton.Visibility = Visibility.Visible;
            ReenterButton.IsEnabled = true;
            PrimaryButton.Content = "올리기";
            PrimaryButton.IsEnabled = false;
            SecondaryButton.Content = "그만두기";
            SecondaryButton.IsEnabled = true;
        }

        private async Task LoadPreviewAsync()
        {
            ShowMessage("올릴 내용을 모으는 중…");
            // Read before collecting. If measuring ends mid-collection the preview is still marked
            // as possibly incomplete, so an upload collects it again.
            bool perfPending = PerfPending; // 모으기 전에 본다
            UploadPreview p = null;
            try { p = await Task.Run(() => _session.Preview()); }
            catch (Exception error) { Log.Write("휴대폰과 연결 창", "미리 보기 실패: " + error.GetType().Name); }
            if (_closed) return;
            // On failure the primary button keeps the disabled state set by ShowPreviewLayout.
            if (p == null)
            {
                ShowMessage("올릴 내용을 모으지 못했습니다. 잠시 뒤 다시 눌러 주세요. 점검 결과는 이 PC 에 남아 있습니다", ErrorBrush);
                return;
            }
            ApplyPreview(p, null, null, perfPending);
        }

        // 느림 재기가 아직 끝나지 않았는가.
        private bool PerfPending => _perf?.WhenDone().IsCompleted == false;

        // 올릴 내용을 화면에 차린다.
        // perfPendingAtBuild — 이 미리 보기를 느림 재기가 끝나기 전에 모았는가. 발송 때 다시 모을지 정한다(UploadAsync).
        // overrideMessage·overrideBrush — 발송이 끝난 자리에서 결과 말과 색을 이 마지막 그림 위에 얹는다.
        private void ApplyPreview(UploadPreview p, string overrideMessage, Brush overrideBrush, bool perfPendingAtBuild)
        {
            _preview = p;
            _previewPerfPending = perfPendingAtBuild;
            PreviewList.ItemsSource = p.Rows;
            // Hides the list card when there are no rows.
            PreviewCard.Visibility = p.Rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            AlsoList.ItemsSource = p.Also;
            AlsoBox.Visibility = p.HasAnythingToUpload ? Visibility.Visible : Visibility.Collapsed;
            NotesText.Text = string.Join("\n", p.Notes);
            NotesText.Visibility = p.Notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // 올릴 점검 파일이 있으면 기사 메모 칸을 보여 준다.
            NoteLabel.Text = "기사 메모 — 고객이 말한 증상 (없어도 됩니다 · AI 진단이 같이 봅니다 · 휴대폰에서도 고칠 수 있음)";
            // UploadAsync reads the note only while this panel is visible, so a hidden panel sends
            // no note.
            NotePanel.Visibility = p.ScanFiles > 0 ? Visibility.Visible : Visibility.Collapsed;
            PrimaryButton.IsEnabled = p.HasAnythingToUpload;
            SummaryText.Text = p.HasAnythingToUpload
                ? UploadTexts.PreviewSummary(p.ScanFiles, p.ScanRows, p.FixFiles, p.FixRows)
                : "";
            SummaryText.Visibility = p.HasAnythingToUpload ? Visibility.Visible : Visibility.Collapsed;

            // An override returns early, so the upload result is not replaced by the "nothing to
            // upload" or cleared message.
            if (overrideMessage != null) { ShowMessage(overrideMessage, overrideBrush); return; }
            if (!p.HasAnythingToUpload)
            {
                ShowMessage(p.FolderUnreadable
                    ? "대기함 폴더를 읽지 못했습니다. 점검 결과는 이 PC 에 남아 있습니다"
                    : "연결됐습니다. 올릴 점검 결과가 아직 없습니다 — 점검이 끝난 뒤 [서버에 올리기] 를 눌러 주세요");
                return;
            }
            ShowMessage(null);
        }

        // ---------------------------------------------------------------- 올리기
        private async Task UploadAsync()
        {
            // Re-entry guard; also refuses while a connect is running or when there is nothing to
            // send.
            if (_uploading || _connecting || _preview == null || !_preview.HasAnythingToUpload) return;
            _uploading = true;
            _stopping = false;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            PrimaryButton.IsEnabled = false;
            ReenterButton.IsEnabled = false;
            // A snapshot of the file names the operator saw, taken before any waiting. It is used
            // for the change check and passed to SendPending, and its count sets the progress
            // total.
            var shown = _preview.FileNames.ToList();

            // 느림 재기가 돌고 있거나 보여 주는 미리 보기를 재기가 끝나기 전에 모았으면, 재기가 끝나길
            // 기다린 뒤 올릴 내용을 다시 모은다. 운영자가 기다리기를 그만두면 올리지 않는다.
            if (_previewPerfPending || PerfPending)
            {
                // Wait only if measuring is still running; if the preview was merely built early,
                // go straight to collecting again.
                if (PerfPending)
                {
                    bool go = await WaitPerfAsync(token);
                    // Closed during the wait: return without touching controls.
                    if (_closed) return;
                    // The wait was cancelled, so nothing is sent and the shown preview stays.
                    if (!go)
                    {
                        EndUpload();
                        PrimaryButton.IsEnabled = _preview != null && _preview.HasAnythingToUpload;
                        ShowMessage("올리기를 그만두었습니다 — 점검 결과는 이 PC 에 남겨 두었습니다");
                        return;
                    }
                }
                ShowMessage("올릴 내용을 모으는 중…");
                // Read before collecting, for the same reason as in LoadPreviewAsync.
                bool stillPending = PerfPending; // 모으기 전에 본다
                var before = _preview;
                UploadPreview again = null;
                try { again = await Task.Run(() => _session.Preview()); }
                catch (Exception error) { Log.Write("휴대폰과 연결 창", "미리 보기 실패: " + error.GetType().Name); }
                if (_closed) return;
                if (again == null)
                {
                    EndUpload();
                    // The earlier preview is still on screen, so its state decides the primary
                    // button.
                    PrimaryButton.IsEnabled = before.HasAnythingToUpload;
                    ShowMessage("올릴 내용을 모으지 못했습니다. 잠시 뒤 다시 눌러 주세요. 점검 결과는 이 PC 에 남아 있습니다", ErrorBrush);
                    return;
                }
                bool changed = UploadPreview.ChangedFor(before, again, shown);
                // The new preview is applied whether or not it changed, so the screen always
                // reflects what would now be sent.
                ApplyPreview(again, null, null, stillPending);
                // 보여 주던 것과 올릴 내용이 달라졌으면 다시 확인을 받는다.
                if (changed)
                {
                    EndUpload();
                    PrimaryButton.IsEnabled = again.HasAnythingToUpload;
                    ShowMessage("느림을 다 재어 올릴 내용에 줄이 더해졌습니다 — 아래 내용을 확인하고 [올리기] 를 다시 눌러 주세요");
                    Log.Write("휴대폰과 연결 창", "느림 줄이 더해져 미리 보기를 다시 그림 - 다시 [올리기] 를 기다림");
                    return;
                }
                // A stop asked for while collecting ends the upload here, before anything is sent.
                if (token.IsCancellationRequested)
                {
                    EndUpload();
                    PrimaryButton.IsEnabled = again.HasAnythingToUpload;
                    ShowMessage("올리기를 그만두었습니다 — 점검 결과는 이 PC 에 남겨 두었습니다");
                    return;
                }
                // ApplyPreview has just re-enabled the button; keep it disabled during the send.
                PrimaryButton.IsEnabled = false;
            }

            // Restores the stop label, which WaitPerfAsync may have changed.
            SecondaryButton.Content = "그만두기";
            SecondaryButton.IsEnabled = true;
            int total = shown.Count;
            // Keeps the maximum at least 1; with zero files it becomes 1 and the value stays 0.
            UploadBar.Maximum = Math.Max(1, total);
            UploadBar.Value = 0;
            UploadBar.Visibility = Visibility.Visible;
            ShowMessage(UploadTexts.UploadProgress(0, total));

            // Progress<T> is created on the window thread, so these callbacks run there and can
            // touch controls even though SendPending reports from a worker.
            var report = new Progress<Tuple<int, int>>(p =>
            {
                UploadBar.Maximum = Math.Max(1, p.Item2);
                UploadBar.Value = p.Item1;
                // After Stop, the "stopping" message is kept instead of the count.
                if (!_stopping) ShowMessage(UploadTexts.UploadProgress(p.Item1, p.Item2));
            });

            UploadSummary summary = null;
            var note = NotePanel.Visibility == Visibility.Visible ? NoteBox.Text : null; // 메모 칸이 보일 때만
            try
            {
                // The cast is needed because Progress<T> implements Report only through the
                // IProgress<T> interface.
                summary = await Task.Run(() => _session.SendPending(token,
                    (done, all) => ((IProgress<Tuple<int, int>>)report).Report(Tuple.Create(done, all)), shown, note));
            }
            catch (Exception error)
            {
                Log.Write("휴대폰과 연결 창", "올리기 실패: " + error.GetType().Name);
            }

            // Runs whether the send finished, was cancelled or threw.
            EndUpload();
            _changed();

            bool ok = summary != null && summary.Failed == 0 && !summary.Cancelled;
            string text = UploadTexts.UploadResult(summary);
            // Green for full success, the default colour for a cancel with no failures, red
            // otherwise, including when summary is null.
            Brush tone = ok ? GoodBrush : (summary != null && summary.Cancelled && summary.Failed == 0 ? null : ErrorBrush);

            // 보낸 뒤 남은 것으로 미리 보기를 다시 그리고, 그 위에 결과 문구를 얹는다.
            bool leftPending = PerfPending;
            UploadPreview left = null;
            try { left = await Task.Run(() => _session.Preview()); }
            catch (Exception error) { Log.Write("휴대폰과 연결 창", "미리 보기 실패: " + error.GetType().Name); }
            if (_closed) return;
            // If collecting after the send fails, only the result message is shown over the old
            // preview.
            if (left != null) ApplyPreview(left, text, tone, leftPending); else ShowMessage(text, tone);
        }

        /// <summary>
        /// Does not touch the primary button; each caller sets it from the preview it ends with.
        /// </summary>
        private void EndUpload()
        {
            _uploading = false;
            _stopping = false;
            // 토큰은 이 곳에서 버린다.
            try { _cts?.Dispose(); } catch (ObjectDisposedException) { }
            _cts = null;
            UploadBar.Visibility = Visibility.Collapsed;
            ReenterButton.IsEnabled = true;
            SecondaryButton.IsEnabled = true;
            SecondaryButton.Content = "닫기";
        }

        // 느림 재기(PerfGate)가 끝나길 기다린다. 끝나면 true,
        // 기다리는 동안 올리기를 그만두면(토큰 취소) false.
        private async Task<bool> WaitPerfAsync(CancellationToken token)
        {
            // While set, the secondary button stops measuring and Escape cancels the upload.
            _waitingPerf = true;
            SecondaryButton.Content = "그만 재기";
            // Refreshes the countdown every half second.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += (s, e) => ShowPerfWait();
            ShowPerfWait();
            timer.Start();
            try
            {
                // 취소되어도 기다림이 풀려 나게 — 등록은 using 이 해제한다.
                var stopped = new TaskCompletionSource<bool>();
                using (token.Register(() => stopped.TrySetResult(true)))
                    await Task.WhenAny(_perf.WhenDone(), stopped.Task);
                // If both tasks are complete, cancellation wins and the upload does not go ahead.
                return !token.IsCancellationRequested;
            }
            finally
            {
                // Stopping the timer here keeps later ticks from overwriting messages after the
                // wait ends.
                timer.Stop();
                _waitingPerf = false;
            }
        }

        // 느림 재기가 도는 동안의 안내 — 남은 시간(SecondsLeft)을 보여 준다.
        private void ShowPerfWait()
        {
            // After Stop, leaves the stopping message in place.
            if (_stopping) return;
            var run = _perf.Current;
            if (run != null && run.IsMeasuring)
            {
                // 멈추라고 한 뒤에는 버튼을 막는다
                SecondaryButton.IsEnabled = !run.StopRequested;
                ShowMessage(run.StopRequested ? "느림 재기를 멈추는 중…" : PerfTexts.UploadWaits(run.SecondsLeft));
                return;
            }
            // 재기는 끝났고 자료를 붙이는 중이다
            SecondaryButton.IsEnabled = false;
            ShowMessage("느림 자료를 점검 결과에 붙이는 중…");
        }

        // 올리기 도중 끊기 — 지금 보내는 것이 끝나면 멈춘다.
        private void Stop()
        {
            // Does nothing outside an upload.
            if (!_uploading) return;
            _stopping = true;
            // Cancelling also wakes WaitPerfAsync through its token registration. An
            // ObjectDisposedException from an already disposed source is ignored.
            try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
            SecondaryButton.IsEnabled = false;
            ShowMessage("그만두는 중 — 지금 보내는 것이 끝나면 멈춥니다");
        }

        // ---------------------------------------------------------------- 버튼·창
        private async void OnPrimary(object sender, RoutedEventArgs e)
        {
            // Guarded catches everything, so no exception escapes this async void handler.
            if (_step == Step.Enter) await Guarded(ConnectAsync);
            else await Guarded(UploadAsync);
        }

        private void OnSecondary(object sender, RoutedEventArgs e)
        {
            // During the wait, the button asks the gate to stop measuring instead of cancelling
            // the upload, and the upload carries on once the gate finishes.
            if (_waitingPerf)
            {
                _perf.StopMeasuring();
                ShowPerfWait();
                return;
            }
            if (_uploading) { Stop(); return; }
            // Closing is refused while a connect is in progress.
            if (_connecting) { ShowMessage("연결하는 중에는 닫을 수 없습니다 — 잠시만 기다려 주세요"); return; }
            Close();
        }

        // "번호 다시 넣기" — 창을 닫지 않고 첫 화면으로 돌아간다.
        private void OnReenter(object sender, RoutedEventArgs e)
        {
            if (_uploading || _connecting) return;
            ShowEnter();
            CodeBox.Focus();
        }

        // Esc = 그만두기 — 재기를 기다리는 동안은 올리기를 멈춘다
        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            // Unlike the button, Escape during the wait cancels the upload itself.
            if (_waitingPerf) Stop();
            else OnSecondary(sender, e);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (_connecting)
            {
                e.Cancel = true;
                ShowMessage("연결하는 중에는 닫을 수 없습니다 — 잠시만 기다려 주세요");
                return;
            }
            // Closing during an upload becomes a stop request; the window stays open, and the
            // operator must close it again.
            if (_uploading)
            {
                e.Cancel = true;
                Stop();
                return;
            }
            _closed = true;
            base.OnClosing(e);
        }

        private void ShowMessage(string text, Brush tone = null)
        {
            // Null or empty text hides the message line.
            MessageText.Text = text ?? "";
            MessageText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            // A null tone clears the local Foreground so the style's colour applies again.
            if (tone == null) MessageText.ClearValue(System.Windows.Controls.TextBlock.ForegroundProperty);
            else MessageText.Foreground = tone;
        }

        /// <summary>
        /// On an escaped exception, clears all busy flags and re-enables input. The primary button
        /// is enabled on the Enter step, or when the current preview has something to upload.
        /// </summary>
        private async Task Guarded(Func<Task> work)
        {
            try { await work(); }
            catch (Exception error)
            {
                Log.Write("휴대폰과 연결 창", "실패: " + error.GetType().Name);
                _connecting = false;
                _uploading = false;
                _stopping = false;
                _waitingPerf = false;
                UploadBar.Visibility = Visibility.Collapsed;
                PrimaryButton.IsEnabled = _step == Step.Enter || (_preview != null && _preview.HasAnythingToUpload);
                SecondaryButton.IsEnabled = true;
                CodeBox.IsEnabled = true;
                ShowMessage(_step == Step.Enter
                    ? "연결하는 중 문제가 생겼습니다. 잠시 뒤 다시 눌러 주세요"
                    : "올리는 중 문제가 생겼습니다. 잠시 뒤 다시 눌러 주세요. 점검 결과는 이 PC 에 남아 있습니다", ErrorBrush);
            }
        }
    }
}
