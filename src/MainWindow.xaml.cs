/*
 * Hosts the scan view model as the window's data context and turns button, row, keyboard and menu
 * events into calls on it. Fixes from the Fix all button, a single row or an AI candidate all go
 * through ConfirmAndRun, which shows a confirmation dialog before RunFixAsync runs. Async handlers
 * are wrapped in Guarded, so an exception is logged by type name and shown as a status message
 * instead of escaping an async void handler. Which row is expanded is kept in the view model; the
 * window only scrolls that row into view after layout. Closing is refused while the view model's
 * busy state blocks it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using PCSolver.Core;
using PCSolver.Views;

namespace PCSolver
{
    /// 점검 결과를 보여 주고, 고치기·되돌리기·점검 도우미·판단 의견을 여는 주 창.
    public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Shared by every handler; scan, filter, fix and feedback state live in it rather than in
        /// the window.
        /// </summary>
        private readonly ScanViewModel _vm;

        /// <summary>
        /// Builds a view model from App.CheckOnly and the current admin status, then starts a scan
        /// once the window loads.
        /// </summary>
        public MainWindow()
            : this(new ScanViewModel(App.CheckOnly, Elevation.IsAdmin(), null, null, null, null, null, null), true)
        {
        }

        public MainWindow(ScanViewModel vm, bool autoScan)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = vm;
            Title = AppInfo.Title;
            TitleBar.Title = AppInfo.Title;
            // Runs after InitializeComponent so the sizes set in markup exist and can be clamped.
            FitToWorkArea();
            // When the view model raises ExpandedAgain, the same scroll-into-view path that clicks
            // use runs for that row.
            _vm.ExpandedAgain += ShowDetailsOf;
            if (autoScan)
            {
                // Deferred to Loaded so the scan starts only once the window exists; a failure
                // only sets a status message.
                Loaded += async (s, e) => await Guarded(() => _vm.StartScanAsync());
            }
        }

        private void FitToWorkArea()
        {
            // Clamps the size to the work area. For example, a 1200x900 window on a 1366x728 work
            // area becomes 1200x728. The minimums are then lowered only where they would exceed
            // the fitted size.
            Rect area = SystemParameters.WorkArea;
            Width = Math.Min(Width, area.Width);
            Height = Math.Min(Height, area.Height);
            MinWidth = Math.Min(MinWidth, Width);
            MinHeight = Math.Min(MinHeight, Height);
        }

        public void BringToFront()
        {
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Catches any exception from the work and logs only its type name, then points the user to
        /// a rescan. Without this, an exception in an async void handler would reach the dispatcher
        /// unhandled.
        /// </summary>
        private async Task Guarded(Func<Task> work)
        {
            try
            {
                await work();
            }
            catch (Exception ex)
            {
                Log.Write("화면 동작", "실패: " + ex.GetType().Name);
                _vm.SetStatus("하던 일을 마치지 못했습니다. [다시 점검] 으로 지금 상태를 확인해 주세요");
            }
        }

        private async void OnRescan(object sender, RoutedEventArgs e)
        {
            await Guarded(() => _vm.StartScanAsync());
        }

        private async void OnFixAll(object sender, RoutedEventArgs e)
        {
            await Guarded(() => ConfirmAndRun(_vm.FixableFindings, false));
        }

        private void OnCard(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // Only a Button whose CommandParameter is a SummaryCard toggles a filter; any other
            // sender is ignored.
            if (button == null || !(button.CommandParameter is SummaryCard)) return;
            _vm.ToggleFilter((SummaryCard)button.CommandParameter);
            ScrollListToTop();
        }

        private void OnShowAll(object sender, RoutedEventArgs e)
        {
            _vm.ClearFilter();
            ScrollListToTop();
        }

        private void ScrollListToTop()
        {
            // ScrollIntoView needs an item, so an empty filtered list is skipped.
            if (_vm.VisibleRows.Count > 0) Rows.ScrollIntoView(_vm.VisibleRows[0]);
        }

        private void OnRowsMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A click toggles details only when it lands on the row body. Clicks inside a button
            // or inside the open details area are left to those controls.
            var source = e.OriginalSource as DependencyObject;
            if (source == null) return;
            if (Ancestor<ButtonBase>(source) != null) return;
            if (Ancestor<DataGridDetailsPresenter>(source) != null) return;
            DataGridRow row = Ancestor<DataGridRow>(source);
            if (row == null) return;
            ToggleRow(row.Item as RowView);
        }

        private void OnRowsKeyDown(object sender, KeyEventArgs e)
        {
            // While a button has focus, Enter or Space belongs to that button and must not also
            // toggle the row.
            if (Keyboard.FocusedElement is ButtonBase) return;
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                ToggleRow(Rows.SelectedItem as RowView);
                // Marked handled so the DataGrid does not also act on Enter or Space.
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                // With a row open, the arrow keys carry the open details along. The check is
                // posted at Input priority so it runs after the DataGrid has moved SelectedItem,
                // and then the newly selected row is toggled.
                if (_vm.ExpandedRow != null)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var selected = Rows.SelectedItem as RowView;
                        if (selected != null && selected != _vm.ExpandedRow) ToggleRow(selected);
                    }), DispatcherPriority.Input);
                }
            }
        }

        private void ToggleRow(RowView row)
        {
            if (row == null) return;
            // ShowDetailsOf runs only when ToggleDetails returns true.
            if (_vm.ToggleDetails(row)) ShowDetailsOf(row);
        }

        private void ShowDetailsOf(RowView row)
        {
            // Posted at Loaded priority so the details are laid out first. If the row has no
            // container yet, it is scrolled in to create one and looked up again. If another row
            // has been opened by then, nothing moves.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_vm.ExpandedRow != row) return;
                Rows.UpdateLayout();
                var container = Rows.ItemContainerGenerator.ContainerFromItem(row) as DataGridRow;
                if (container == null)
                {
                    Rows.ScrollIntoView(row);
                    Rows.UpdateLayout();
                    container = Rows.ItemContainerGenerator.ContainerFromItem(row) as DataGridRow;
                }
                if (container != null) container.BringIntoView();
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Walks up from d, including d itself. It uses the visual tree for Visual or Visual3D
        /// nodes and the logical tree for others, such as text elements that have no visual parent.
        /// It returns null once it passes the root.
        /// </summary>
        private static T Ancestor<T>(DependencyObject d) where T : DependencyObject
        {
            while (d != null)
            {
                var found = d as T;
                if (found != null) return found;
                d = d is Visual || d is Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return null;
        }

        private async void OnFixRow(object sender, RoutedEventArgs e)
        {
            // The row's button has the row item as its DataContext.
            var row = (sender as FrameworkElement)?.DataContext as RowView;
            if (row == null || row.Finding == null) return;
            await Guarded(() => FixOneAsync(row.Finding));
        }

        private Task FixOneAsync(Finding f)
        {
            // A single finding is passed with explicitlyChosen set to true; Fix all passes false.
            return ConfirmAndRun(new List<Finding> { f }, true);
        }

        private void OnAiToggle(object sender, RoutedEventArgs e)
        {
            _vm.ToggleAi();
        }

        private async void OnAiFix(object sender, RoutedEventArgs e)
        {
            var candidate = (sender as FrameworkElement)?.DataContext as AiCandidateView;
            // Ignored unless the candidate names a finding and row fixes are allowed. A finding
            // that cannot be fixed now gets only a status message.
            if (candidate == null || candidate.FixFinding == null || !_vm.CanFixRow) return;
            if (!_vm.IsFixableNow(candidate.FixFinding))
            {
                _vm.SetStatus("고칠 수 있는 항목이 없습니다");
                return;
            }
            await Guarded(() => FixOneAsync(candidate.FixFinding));
        }

        private void OnAiOpenScreen(object sender, RoutedEventArgs e)
        {
            var screen = (sender as FrameworkElement)?.DataContext as WinScreen;
            if (screen == null) return;
            string error = WinScreens.Open(screen);
            // Open returns an error text or null, and null means the screen opened.
            _vm.SetStatus(error ?? "「" + screen.Name + "」 화면을 열었습니다 — 새로 뜬 창을 보세요");
        }

        private async void OnAiFeedback(object sender, RoutedEventArgs e)
        {
            var option = (sender as FrameworkElement)?.DataContext as AiFeedbackOption;
            if (option == null) return;
            await Guarded(() => _vm.ChooseFeedbackAsync(option.Choice));
            // Focus is posted at Input priority so it happens after the current input has been
            // handled.
            if (option.Choice == "other")
            {
                Dispatcher.BeginInvoke(new Action(() => AiOtherInput.Focus()), DispatcherPriority.Input);
            }
        }

        private async void OnAiOtherSend(object sender, RoutedEventArgs e)
        {
            await Guarded(() => _vm.SendOtherFeedbackAsync());
        }

        private void OnAiOtherClose(object sender, RoutedEventArgs e)
        {
            _vm.CloseOther();
        }

        private async void OnAiClear(object sender, RoutedEventArgs e)
        {
            await Guarded(() => _vm.ClearFeedbackAsync());
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            _vm.Cancel();
        }

        private void OnStopPerf(object sender, RoutedEventArgs e)
        {
            _vm.StopPerf();
        }

        private void OnPair(object sender, RoutedEventArgs e)
        {
            if (!_vm.CanPair) return;
            // Shown modally, with NotePairChanged passed in as a callback; it is called once more
            // after the dialog closes.
            new PairWindow(_vm.Session, _vm.NotePairChanged, _vm.Perf) { Owner = this }.ShowDialog();
            _vm.NotePairChanged();
        }

        private async Task ConfirmAndRun(List<Finding> findings, bool explicitlyChosen = false)
        {
            // The model picks the candidates; if there are none, a status message is shown and no
            // dialog opens. Only a dialog result of true runs the fix, and it runs
            // model.FinalPlan() rather than the list passed in.
            var model = new ConfirmFixModel(findings, explicitlyChosen);
            if (model.Candidates.Count == 0)
            {
                _vm.SetStatus("고칠 수 있는 항목이 없습니다");
                return;
            }
            if (!new ConfirmFixWindow(model) { Owner = this }.ShowDialog().GetValueOrDefault()) return;
            await _vm.RunFixAsync(model.FinalPlan());
        }

        private void OnMenu(object sender, RoutedEventArgs e)
        {
            // A new menu is built on each click and opened below MenuButton.
            var menu = new ContextMenu { PlacementTarget = MenuButton, Placement = PlacementMode.Bottom };
            var undoItem = new MenuItem { Header = "지난번 고친 것" };
            undoItem.Click += (s, a) => OpenUndoWindow();
            var folderItem = new MenuItem { Header = "결과 파일 위치 열기" };
            folderItem.Click += (s, a) => OpenResultFolder();
            menu.Items.Add(undoItem);
            menu.Items.Add(folderItem);
            menu.IsOpen = true;
        }

        private void OpenUndoWindow()
        {
            var window = new UndoWindow(_vm.OpenUndo()) { Owner = this };
            window.ShowDialog();
            // UndoneCount is read only after the modal dialog has closed.
            _vm.NoteUndone(window.UndoneCount);
        }

        private void OpenResultFolder()
        {
            try
            {
                string folder = DataDir.Sub("pending");
                // A missing pending folder means nothing has been saved yet, so the user gets a
                // status message instead of an error.
                if (!Directory.Exists(folder))
                {
                    _vm.SetStatus("아직 남겨 둔 점검 결과가 없습니다");
                    return;
                }
                // Explorer is started by its full path in the Windows folder, and the folder is
                // quoted so a path with spaces stays one argument.
                string explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                Process.Start(new ProcessStartInfo(explorer, "\"" + folder + "\"") { UseShellExecute = true });
                Log.Write("결과 파일 위치 열기", "열었습니다");
            }
            catch (Exception ex)
            {
                Log.Write("결과 파일 위치 열기", "실패: " + ex.GetType().Name);
                _vm.SetStatus("결과 파일이 있는 폴더를 열지 못했습니다");
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // A non-null reason means the current Busy state forbids closing; the close is
            // cancelled and the reason is shown.
            string blocked = _vm == null ? null : ScreenState.CloseBlockedReason(_vm.Busy);
            if (blocked != null)
            {
                e.Cancel = true;
                _vm.SetStatus(blocked);
                return;
            }
            // A running scan is cancelled and the AI watch is stopped before the window actually
            // closes.
            if (_vm != null && _vm.Busy == Busy.Scanning) _vm.Cancel();
            if (_vm != null) _vm.StopAiWatch();
            base.OnClosing(e);
        }
    }
}
