using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using PCSolver.Core;

namespace PCSolver.Views
{
    /// <summary>업무 도구 정비 하나를 실행하기 전 확인 창.
    /// 모델은 창에 묶이지 않고 Core.ConfirmFixModel에 있다.</summary>
    public partial class ConfirmFixWindow : Wpf.Ui.Controls.FluentWindow
    {
        private readonly ConfirmFixModel _model;

        public ConfirmFixWindow(ConfirmFixModel model)
        {
            InitializeComponent();
            _model = model;
            TitleBar.Title = Title;
            // Fit must run after InitializeComponent so the XAML sizes (720x560, minimum 480x360)
            // are what gets clamped.
            Fit();
            Redraw();
        }

        /// <summary>창이 모니터 밖으로 나가지 않게 작업 영역(작업 표시줄 제외)을 넘지 않도록 줄인다.</summary>
        private void Fit()
        {
            Rect wa = SystemParameters.WorkArea;
            // Example: on a 1366x700 work area, Height 560 stays and Width stays 720; on a
            // 640-wide area Width becomes 640.
            Width = Math.Min(Width, wa.Width);
            Height = Math.Min(Height, wa.Height);
            // 최소 크기가 실제 크기보다 크면 적용될 때 튕길 수 있다 — 둘 다 줄여 둔다.
            MinWidth = Math.Min(MinWidth, Width);
            MinHeight = Math.Min(MinHeight, Height);
        }

        private void Redraw()
        {
            ItemsList.ItemsSource = _model.Items();
            UpdateProblems();
        }

        private void UpdateProblems()
        {
            List<string> problems = _model.Problems();
            ProblemText.Text = string.Join("\n", problems);
            // Start stays disabled while the model reports any problem; OnStart checks CanStart
            // again as well.
            StartButton.IsEnabled = problems.Count == 0;
        }

        private void OnCheck(object sender, RoutedEventArgs e)
        {
            CheckBox box = sender as CheckBox;
            ConfirmItem item = box == null ? null : box.DataContext as ConfirmItem;
            if (item == null) return;
            // The checkbox binding is OneWay, so the model is updated here and the list is rebuilt
            // from it.
            _model.SetChecked(item.FindingId, box.IsChecked == true);
            Redraw();
        }

        private void OnChoose(object sender, SelectionChangedEventArgs e)
        {
            ComboBox box = sender as ComboBox;
            ConfirmItem item = box == null ? null : box.DataContext as ConfirmItem;
            // SelectionChanged also fires when the selection is cleared; a null selection is
            // ignored rather than passed to the model.
            if (item == null || box.SelectedItem == null) return;
            _model.Choose(item.FindingId, box.SelectedItem as string);
            // 체크한 항목의 선택이 바뀌면 실행할 준비가 달라진다.
            UpdateProblems();
        }

        private void OnStart(object sender, RoutedEventArgs e)
        {
            if (!_model.CanStart) return;
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
