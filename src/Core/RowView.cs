using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace PCSolver.Core
{
    /// <summary>
    /// 결과 표의 한 줄. 펼침과 자세한 내용은 떠 있는 줄에서 바뀌므로 바뀜을 알린다.
    /// </summary>
    public class RowView : INotifyPropertyChanged
    {
        private bool _expanded;
        private RowDetail _detail;

        public string FindingId { get; set; }
        public Finding Finding { get; set; }
        public RowTone Tone { get; set; }
        /// <summary>구분 칸의 글 — 위험 · 주의 · 정상 · 고침 · 못 고침 · 확인 필요.</summary>
        public string Level { get; set; }
        public string Title { get; set; }
        /// <summary>이 줄의 글에서 찾은 윈도우 화면 — 누르면 연다.</summary>
        public List<WinScreen> Screens { get; set; } = new List<WinScreen>();
        public bool CanFix { get; set; }

        public bool Expanded
        {
            get { return _expanded; }
            set { if (_expanded == value) return; _expanded = value; Raise("Expanded"); }
        }

        public RowDetail Detail
        {
            get { return _detail; }
            set { if (ReferenceEquals(_detail, value)) return; _detail = value; Raise("Detail"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string name)
        {
            var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>펼친 줄의 글. Signature 가 같으면 다시 그리지 않는다.</summary>
    public class RowDetail
    {
        public string Text { get; set; }
        public string Signature { get; set; }
    }

    public static class RowDetails
    {
        /// <summary>
        /// 그 항목의 자세한 글, 고치는 방법, 그 항목을 고치라고 한 AI 진단 원인을 한데 모은다.
        /// </summary>
        public static RowDetail Build(RowView row, Finding f, List<AiCandidateView> candidates)
        {
            var lines = new List<string>();
            if (f != null && !string.IsNullOrWhiteSpace(f.Detail)) lines.Add(f.Detail.Trim());
            if (f != null && row != null && row.CanFix && !string.IsNullOrWhiteSpace(f.FixKind))
                lines.Add("고치는 방법: " + ScreenState.FixKindText(f.FixKind));
            if (f != null && f.Id != null)
            {
                foreach (var c in (candidates ?? new List<AiCandidateView>())
                         .Where(c => c != null && c.FixFinding != null && c.FixFinding.Id == f.Id))
                    lines.Add("AI 진단 " + c.RankText + " " + c.Title);
            }
            var text = string.Join("\n", lines);
            return new RowDetail { Text = text, Signature = text };
        }
    }
}
