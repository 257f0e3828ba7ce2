/*
 * Backs the confirmation dialog in which the user picks which fixes to run and, for printer-port
 * fixes, which USB port to move each printer to. The constructor keeps findings that have an id
 * and a fix kind, keeps the first finding for each id, and pre-checks most of them. SetChecked and
 * Choose change only the checked-id set and the port choices. Each read of Plan makes fresh copies
 * of the checked findings, writes the chosen port into each copy's Data["to"] and passes the
 * copies to FixPlan.Build. Items, PortChoices, Problems, CanStart and FinalPlan all read Plan, so
 * they always reflect the latest choices, and FinalPlan throws while any problem remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PCSolver.Core {
    /// <summary>프린터 하나의 USB 자리 고르기.</summary>
    public class PortChoice {
        public string FindingId { get; set; }
        public string PrinterName { get; set; }
        public string Selected { get; set; }
        public List<string> Candidates { get; set; } = new List<string>();
    }

    /// <summary>고칠 일 확인 목록의 한 줄.</summary>
    public class ConfirmItem {
        public string FindingId { get; set; }
        public string Title { get; set; }
        public string Label { get; set; }
        public bool Reversible { get; set; }
        public string Warning { get; set; }
        /// <summary>
        /// Items sets this together with Skipped; they are not kept in sync after that.
        /// </summary>
        public bool Checked { get; set; }
        public PortChoice Choice { get; set; }
        public bool Skipped { get; set; }

        public bool HasChoice {
            get { return Choice != null; }
        }

        public string ReversibleText {
            get { return Reversible ? "되돌릴 수 있음" : "되돌릴 수 없음"; }
        }

        public string SkippedText {
            // A null value lets the view hide the note on rows that were not skipped.
            get { return Skipped ? "이 프린터 사본을 지우므로 따로 옮기지 않습니다" : null; }
        }
    }

    /// <summary>
    /// 고칠 일을 고르고 FixPlan.Build 로 세우는 확인 창의 모델.
    /// </summary>
    public class ConfirmFixModel {

        /// <summary>고른 것이 없을 때의 글.</summary>
        public const string NothingCheckedProblem = "고칠 것을 하나 이상 골라 주세요";

        readonly List<Finding> _all;
        /// <summary>
        /// Ids are compared case-sensitively, the same way as the x.Id comparisons used elsewhere
        /// in this class.
        /// </summary>
        readonly HashSet<string> _checked = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Choose is the only method that adds or removes entries. A choice survives unchecking and
        /// applies again if the fix is checked later.
        /// </summary>
        readonly Dictionary<string, string> _chosen = new Dictionary<string, string>(System.StringComparer.Ordinal); // findingId → 고른 USB 자리

        /// <summary>고칠 수 있는 Finding 만 받습니다. 같은 id 는 한 번만.</summary>
        public ConfirmFixModel(IEnumerable<Finding> findings, bool explicitlyChosen = false) {
            _all = new List<Finding>();
            if (findings != null) {
                foreach (var f in findings) {
                    // Null findings and findings with no fix kind or id never enter the list, so
                    // they cannot be checked.
                    if (f == null || string.IsNullOrWhiteSpace(f.FixKind) || string.IsNullOrEmpty(f.Id)) continue;
                    // If an id repeats, the first finding with it wins; later ones are ignored.
                    if (_all.All(x => x.Id != f.Id)) {                 // 같은 id 는 한 번만
                        _all.Add(f);
                        // 직접 고른 것이 아니면 opt-in 일은 처음에 고르지 않습니다.
                        if (explicitlyChosen || !OptInOnly(f)) _checked.Add(f.Id);
                    }
                }
            }
        }

        /// <summary>처음에 고르지 않는 일인지.</summary>
        public static bool OptInOnly(Finding f) {
            if (f == null) return false;
            switch (f.FixKind) {
                case "uninstall":
                case "defender-scan":
                case "dns-reset":
                case "proxy-off":
                case "policy-remove":
                    return true;
                case "hosts-clean":
                    // 위험 단계면 처음부터 고릅니다.
                    return f.Severity != Severity.Danger;
            }
            // Every fix kind not listed above starts checked.
            return false;
        }

        /// <summary>목록에 보일 Finding.</summary>
        public IReadOnlyList<Finding> Candidates { get { return _all; } }

        public bool IsChecked(string findingId) {
            return findingId != null && _checked.Contains(findingId);
        }

        /// <summary>고름을 바꿉니다. 모르는 id 는 건너뜁니다.</summary>
        public void SetChecked(string findingId, bool isChecked) {
            // Unknown ids are ignored without any error.
            if (findingId == null || _all.All(x => x.Id != findingId)) return;
            if (isChecked) _checked.Add(findingId);
            else _checked.Remove(findingId);
        }

        /// <summary>확인 목록의 줄들 — Build 순서대로, 빠진 것은 뒤에.</summary>
        public List<ConfirmItem> Items() {
            // Building from every finding, checked or not, gives a stable row order. Findings that
            // Build leaves out are added after it in input order.
            var planned = FixPlan.Build(_all).Select(p => p.Finding.Id).ToList();
            foreach (var f in _all) if (!planned.Contains(f.Id)) planned.Add(f.Id);

            // Plan is read once and reused in the loop, because each read rebuilds it.
            var plan = Plan;
            var items = new List<ConfirmItem>();
            foreach (var id in planned) {
                var f = _all.First(x => x.Id == id);
                var it = Describe(f);
                bool wanted = _checked.Contains(id);
                // A checked finding that Build drops, given the other checked findings, is shown
                // as skipped and gets no port choice.
                bool dropped = wanted && !plan.Any(p => p.Finding.Id == id);    // 골랐지만 계획에서 빠진 일
                it.Checked = wanted;
                it.Skipped = dropped;
                it.Choice = (wanted && !dropped && NeedsChoice(f)) ? ChoiceFor(f) : null;
                items.Add(it);
            }
            return items;
        }

        /// <summary>Finding 하나를 확인 목록의 줄로.</summary>
        public static ConfirmItem Describe(Finding f) {
            if (f == null) return null;
            // Building a plan from this one finding alone gives its label, reversibility and
            // warning. If Build returns nothing, the label falls back to FixLabel, then Title,
            // then an empty string.
            var one = FixPlan.Build(new[] { f }).FirstOrDefault();
            return new ConfirmItem {
                FindingId = f.Id,
                Title = f.Title ?? "",
                Label = one == null ? (f.FixLabel ?? f.Title ?? "") : one.Label,
                Reversible = one != null && one.Reversible,
                Warning = one == null ? null : one.Warning
            };
        }

        /// <summary>고른 것으로 세운 계획. 고른 USB 자리는 Data["to"] 로 넣습니다.</summary>
        public List<PlannedFix> Plan {
            get { return FixPlan.Build(Working()); }
        }

        /// <summary>고른 Finding 의 사본들 — 원본은 건드리지 않습니다.</summary>
        List<Finding> Working() {
            var list = new List<Finding>();
            foreach (var f in _all) {
                if (!_checked.Contains(f.Id)) continue;
                // Data gets its own dictionary, so writing "to" below never changes the original
                // finding's Data.
                var copy = new Finding {
                    Id = f.Id, Category = f.Category, Severity = f.Severity,
                    Title = f.Title, Detail = f.Detail, FixKind = f.FixKind,
                    FixLabel = f.FixLabel,
                    Data = f.Data == null ? new Dictionary<string, string>()
                           : new Dictionary<string, string>(f.Data)
                };
                string chosen;
                // A chosen port is only written into copies whose original still needs a choice. A
                // "to" value that arrived with the finding is never overwritten.
                if (NeedsChoice(f) && _chosen.TryGetValue(f.Id, out chosen))
                    copy.Data["to"] = chosen;
                list.Add(copy);
            }
            return list;
        }

        static string Get(Finding f, string key) {
            string v;
            // A null Data, a missing key or a null value all read as an empty string; any other
            // value is trimmed.
            return f.Data != null && f.Data.TryGetValue(key, out v) && v != null
                ? v.Trim() : "";
        }

        /// <summary>USB 자리를 골라야 하는 프린터 포트 일인지.</summary>
        public static bool NeedsChoice(Finding f) {
            // A printer-port finding needs a choice when it has candidates but no preset "to".
            return f != null && f.FixKind == "printer-port"
                && Get(f, "candidates").Length > 0 && Get(f, "to").Length == 0;
        }

        /// <summary>계획 안에서 USB 자리를 골라야 하는 것들.</summary>
        public IReadOnlyList<PortChoice> PortChoices {
            get {
                var list = new List<PortChoice>();
                foreach (var p in Plan) {
                    // The original is checked rather than the plan item, because the plan's copy
                    // may already carry the chosen "to" and would then fail NeedsChoice.
                    var original = _all.First(x => x.Id == p.Finding.Id);
                    if (NeedsChoice(original)) list.Add(ChoiceFor(original));
                }
                return list;
            }
        }

        PortChoice ChoiceFor(Finding original) {
            string chosen;
            _chosen.TryGetValue(original.Id, out chosen);
            return new PortChoice {
                FindingId = original.Id,
                PrinterName = Get(original, "printer"),
                Candidates = Get(original, "candidates").Split(',').Select(s => s.Trim())
                             .Where(s => s.Length > 0 && PrinterRules.IsUsbName(s))
                             .Distinct(System.StringComparer.OrdinalIgnoreCase)
                             .ToList(),
                Selected = chosen       // null 이면 아직 고르지 않음
            };
        }

        /// <summary>USB 자리를 고릅니다. port 가 비었으면 고름을 지웁니다. 후보에 없는 자리는 false.</summary>
        public bool Choose(string findingId, string port) {
            var f = _all.FirstOrDefault(x => x.Id == findingId);
            if (f == null || !NeedsChoice(f)) return false;
            // A blank port clears any earlier choice and still returns true.
            if (string.IsNullOrWhiteSpace(port)) { _chosen.Remove(findingId); return true; }

            // The stored value is the candidate's own spelling, not the caller's text;
            // PrinterRules.Same decides whether the two match.
            var picked = Get(f, "candidates").Split(',').Select(s => s.Trim())
                         .FirstOrDefault(c => PrinterRules.IsUsbName(c) && PrinterRules.Same(c, port));
            if (picked == null) return false;
            _chosen[findingId] = picked;
            return true;
        }

        /// <summary>시작하기 전에 정해야 할 것들.</summary>
        public List<string> Problems() {
            var issues = new List<string>();
            var plan = Plan;
            // An empty plan gives exactly one problem, and the other checks are skipped.
            if (plan.Count == 0) { issues.Add(NothingCheckedProblem); return issues; }

            var ports = new List<KeyValuePair<string, string>>();       // USB 자리 → 프린터 이름
            foreach (var p in plan.Where(x => x.Finding.FixKind == "printer-port")) {
                var printer = Get(p.Finding, "printer");
                var to = Get(p.Finding, "to");
                // A printer-port fix in the plan that still has no "to" asks the user to pick its
                // port and is left out of the duplicate check.
                if (to.Length == 0) { issues.Add($"「{printer}」 의 USB 자리를 골라 주세요"); continue; }
                ports.Add(new KeyValuePair<string, string>(to, printer));
            }
            // Ports are grouped ignoring case. For example, two printers both set to "USB001" give
            // one problem that lists both printer names.
            foreach (var g in ports.GroupBy(x => x.Key, System.StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                issues.Add($"같은 USB 자리({g.Key})를 두 프린터에 정할 수 없습니다: " +
                           string.Join(", ", g.Select(x => "「" + x.Value + "」")));
            return issues;
        }

        /// <summary>시작할 수 있는지.</summary>
        public bool CanStart {
            // Each read runs Problems again, which rebuilds the plan.
            get { return Problems().Count == 0; }
        }

        /// <summary>확정된 계획. 정하지 않은 것이 있으면 예외.</summary>
        public List<PlannedFix> FinalPlan() {
            // This check builds the plan once, and returning Plan builds it a second time.
            if (!CanStart) throw new InvalidOperationException("아직 정하지 않은 것이 있어 시작할 수 없습니다.");
            return Plan;
        }
    }
}
