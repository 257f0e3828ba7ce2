/*
 * Shows the recorded fixes and lets the user undo them one at a time. The constructor fits the
 * window to the screen, and when there is no store it shows the blocked reason instead of the
 * table. Otherwise loading the window reads the records off the UI thread. An undo runs the runner
 * on a background task while a one-second timer updates the elapsed time. The _busy flag blocks
 * clicks and closing until the task ends, and then the list is read again.
 */
using PCSolver.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace PCSolver.Views
{
    /// <summary>되돌리기 창을 띄우는 쪽이 건네는 것.</summary>
    public class UndoAccess
    {
        public UndoStore Store { get; set; }

        /// <summary>null 이면 되돌리기를 실행하지 않고 보기만 됩니다.</summary>
        public FixRunner Runner { get; set; }

        /// <summary>기록을 열 수 없을 때 그 까닭.</summary>
        public string BlockedReason { get; set; }
    }

    /// <summary>
    /// 되돌리기 창 — 고치기에서 실행된 것의 목록과 되돌리는 일.
    /// </summary>
    public partial class UndoWindow : FluentWindow
    {
        private readonly UndoAccess _access;
        /// <summary>
        /// Set and cleared only on the UI thread, around one undo.
        /// </summary>
        private bool _busy;

        /// <summary>이 창에서 되돌린 적용의 수.</summary>
        public int UndoneCount { get; private set; }

        public UndoWindow(UndoAccess access)
        {
            InitializeComponent();
            _access = access;
            TitleBar.Title = Title;

            // 모니터가 작거나 배율이 높으면 정해진 크기가 잘려 닫기 버튼이 영원히 나오지 않음 — 제약은 화면을 넘지 않게.
            var area = SystemParameters.WorkArea;
            // Example: a window 900 high on a work area 768 high becomes 768 high.
            Width = Math.Min(Width, area.Width);
            Height = Math.Min(Height, area.Height);
            MinWidth = Math.Min(MinWidth, Width);
            // MinHeight is lowered as well, because a minimum above Height would push the window
            // back past the screen.
            MinHeight = Math.Min(MinHeight, Height);

            // When access exists but the store is null, BlockedReason is shown; a null reason just
            // hides the notice box.
            if (access == null || access.Store == null)
            {
                Notice(access == null
                    ? "지금은 기록을 열 수 없습니다"
                    : access.BlockedReason);
                Rows.Visibility = Visibility.Collapsed;
                return;
            }
            // Records are loaded only after the window appears, and only when a store exists.
            Loaded += async (_, _) => await Reload();
        }

        private void Notice(string text)
        {
            NoticeText.Text = text ?? "";
            // An empty text hides the box instead of showing an empty frame.
            NoticeBox.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>기록을 읽어 표로 그립니다. 읽는 일은 Task.Run 에서 합니다.</summary>
        private async Task Reload()
        {
            List<UndoRecord> records;
            try
            { records = await Task.Run(() => _access.Store.List()); }
            catch (Exception ex)
            {
                Log.Write("되돌리기 기록 읽기", "실패: " + ex.GetType().Name);
                Notice("기록을 읽지 못했습니다");
                return;
            }

            var rows = ScreenState.UndoRows(records);
            Rows.ItemsSource = rows;
            EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            Rows.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private async void OnUndo(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // The button's DataContext must be a row with a record, and a null Runner means
            // view-only, so the click is ignored.
            if (sender is not FrameworkElement el || el.DataContext is not ScreenState.UndoRow row
                || row.Record == null || _access.Runner == null) return;

            _busy = true;
            Rows.IsEnabled = false;

            // 걸리는 동안 지난 시간과 막대를 보여 줍니다.
            var clock = Stopwatch.StartNew();
            Notice(ScreenState.UndoingText(clock.Elapsed));
            UndoProgressBar.Visibility = Visibility.Visible;
            // A DispatcherTimer ticks on the UI thread, so Notice can update controls directly.
            var tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            tick.Tick += (_, _) => Notice(ScreenState.UndoingText(clock.Elapsed));
            tick.Start();

            FixResult result = null;
            try
            { result = await Task.Run(() => _access.Runner.Undo(row.Record)); }
            catch (Exception ex)
            { Log.Write("되돌리기", "실행이 멈춤: " + ex.GetType().Name); }
            // Stopped whether the undo returned or threw, because the exception is caught above.
            tick.Stop();
            UndoProgressBar.Visibility = Visibility.Collapsed;

            // Only successful undos are counted.
            if (result != null && result.Ok) UndoneCount++;

            // A null result means the undo threw.
            Notice(result == null
                ? "되돌리는 중 문제가 생겼습니다. 기록을 다시 열어 확인해 주세요"
                : (result.Ok ? "되돌렸습니다 — " : "되돌리지 못했습니다 — ") + result.Message);

            _busy = false;
            Rows.IsEnabled = true;
            // The list is reread after the lock is cleared, so the finished record shows its new
            // state.
            await Reload();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            if (_busy) return;          // 되돌리는 중에는 닫히지 않음
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Closing from the title bar is also refused while an undo runs.
            if (_busy) { e.Cancel = true; return; }
            base.OnClosing(e);
        }
    }
}
