/*
 * Turns a PrinterInputs snapshot into findings: dead USB ports and where to move them, printers
 * whose names mark them as copies of another with the same driver, a stuck or stopped spooler,
 * device-manager errors, frequent USB reconnects and one summary row. Judge first maps each copy
 * to its original; JudgePorts and CopyRow then use that map with the list of present USB ports to
 * pick a move target for each dead printer and to mark which copy is live. Port and copy rows are
 * skipped when the present ports could not be read, and when p is given the summary row is added
 * last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PCSolver.Core
{
    /// <summary>
    /// 프린터 판정 — USB 자리가 바뀌어 끊긴 프린터(prn-port:), 다시 꽂을 때 윈도우가 새로 만든 사본(prn-copy:),
    /// 멈춘 인쇄 대기(spool), 장치 관리자 오류(prn-device:), 잦은 USB 끊김(prn-usb), 프린터 목록(prn-list).
    /// 읽지 못한 것(null)은 판정하지 않는다.
    /// </summary>
    public static class PrinterJudge
    {
        /// <summary>
        /// The prefixes get the printer name or device key appended; each of the fixed ids is used
        /// at most once per Judge call.
        /// </summary>
        public const string PortPrefix = "prn-port:";
        public const string CopyPrefix = "prn-copy:";
        public const string SpoolId = "spool";
        public const string DevicePrefix = "prn-device:";
        public const string UsbId = "prn-usb";
        public const string ListId = "prn-list";

        /// <summary>7일에 이보다 자주 다시 이어지면 케이블·허브를 의심한다(하루 두 번 켜고 끄는 것보다 잦음).</summary>
        internal const int ReconnectLimit = 15;
        private const string Sep = " · ";

        // 「이름 (사본 1)」 · 「이름 (1 복사)」 · 「이름 (복사 1)」 · 「Name (Copy 1)」
        private static readonly Regex CopyName = new Regex(@"^(.*?)\s*\((?:(?:사본|복사|copy)\s*\d+|\d+\s*(?:사본|복사))\)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static List<Finding> Judge(PrinterInputs p)
        {
            var list = new List<Finding>();
            if (p == null) return list;
            // Null entries and blank names are dropped here, so later code can call Name.Trim
            // without checks; Port may still be null.
            var printers = (p.Printers ?? new List<PrinterInfo>()).Where(x => x != null && !string.IsNullOrWhiteSpace(x.Name)).ToList();

            // 사본 → 원본 (같은 이름 + 같은 드라이버가 있을 때만 사본)
            var originalOf = new Dictionary<PrinterInfo, PrinterInfo>();
            // A printer is a copy only if its name matches CopyName and another printer has the
            // stripped name and the same driver. For example, "HP (Copy 1)" with the driver of
            // "HP" maps to "HP"; every other printer is treated as an original.
            foreach (var x in printers)
            {
                var o = OriginalOf(x, printers);
                if (o != null) originalOf[x] = o;
            }

            // 꽂힌 USB 자리를 못 읽었으면 어느 쪽이 인쇄되는지 몰라 자리도 사본도 판정하지 않는다.
            if (p.PresentUsbPorts != null)
            {
                JudgePorts(printers, originalOf, p.PresentUsbPorts, list);
                // Every mapped copy gets a delete row, marked live when its own port is a present
                // USB port.
                foreach (var x in printers)
                    if (originalOf.TryGetValue(x, out var original))
                        list.Add(CopyRow(x, original, IsLive(x.Port, p.PresentUsbPorts)));
            }
            // Spool and device rows do not depend on the present ports, so they are judged even
            // when the ports are unknown.
            JudgeSpool(printers, p.SpoolerRunning, list);
            JudgeDevices(p.ProblemDevices, list);
            // The limit is inclusive: 15 reconnects already produce the row.
            if (p.UsbReconnects7d >= ReconnectLimit)
                list.Add(new Finding
                {
                    Id = UsbId, Category = Category.Printer, Severity = Severity.Caution,
                    Title = "USB 프린터 연결이 자주 끊겼다 이어짐 (7일에 " + p.UsbReconnects7d + "번)",
                    Detail = "케이블이 헐겁거나 USB 허브·연장선을 거치면 흔함" + Sep + "PC 뒤쪽 USB 단자에 케이블을 바로 꽂아 보세요",
                });
            list.Add(ListRow(printers, p));
            return list;
        }

        private static void JudgePorts(List<PrinterInfo> printers, Dictionary<PrinterInfo, PrinterInfo> originalOf,
            List<string> present, List<Finding> list)
        {
            // Only USB-named ports can be dead; a printer on any other port never gets a port row.
            var dead = printers.Where(x => PrinterRules.IsUsbName(x.Port) && !IsLive(x.Port, present)).ToList();
            // 아무 프린터도 쓰지 않는 꽂힌 자리
            var free = present.Where(q => PrinterRules.IsUsbName(q) && !printers.Any(x => PrinterRules.Same(x.Port, q)))
                .Select(q => q.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // 빈 자리를 나눠 가져야 하는 원본 — 제 사본이 산 자리에 있는 원본은 그 자리로 간다
            int wanting = dead.Count(x => !originalOf.ContainsKey(x) && LiveCopies(x, printers, originalOf, present).Count == 0);

            // wanting counts dead originals that have no live copy. A free port is picked on its
            // own only when there is exactly one such original and exactly one free port; two dead
            // originals and one free port leave the choice to the user.
            foreach (var x in dead)
            {
                bool isCopy = originalOf.ContainsKey(x);
                // Copies do not look for copies of their own, so a dead copy can only be offered
                // free ports and never gets a chosen target.
                var live = isCopy ? new List<PrinterInfo>() : LiveCopies(x, printers, originalOf, present);
                // Live copy ports come first in the candidates, then free ports, with duplicates
                // dropped ignoring case.
                var candidates = live.Select(c => c.Port.Trim()).Concat(free).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // No candidate at all means there is nowhere to move; only originals get the power
                // and cable row.
                if (candidates.Count == 0)
                {
                    // 옮길 곳이 없다 = 프린터가 꺼졌거나 케이블이 빠졌다. 사본은 지우기 줄이 있으니 말하지 않는다.
                    if (!isCopy) list.Add(new Finding
                    {
                        Id = PortPrefix + x.Name, Category = Category.Printer, Severity = Severity.Caution,
                        Title = x.Name + " — 전원·케이블 확인",
                        Detail = "프린터가 쓰는 " + x.Port.Trim() + " 에 지금 꽂힌 프린터가 없음" + Sep
                                 + "프린터 전원이 켜져 있는지, USB 케이블이 PC 에 꽂혀 있는지 확인하세요",
                    });
                    continue;
                }

                string to = null;
                // Example: "HP" on a dead USB001 with its copy "HP (Copy 1)" on a present USB002
                // gives to = USB002 and Data["liveCopy"] = the copy. With two or more live copies,
                // to stays null.
                if (live.Count == 1) to = live[0].Port.Trim();
                else if (!isCopy && live.Count == 0 && free.Count == 1 && wanting == 1) to = free[0];

                var lines = new List<string> { "프린터가 쓰는 " + x.Port.Trim() + " 에 지금 꽂힌 프린터가 없음" };
                if (live.Count == 1) lines.Add("같은 프린터가 「" + live[0].Name + "」 로 " + to + " 에 다시 잡혀 있음 — 원본을 그 자리로 옮기고 사본은 지우면 됩니다");
                else if (to != null) lines.Add("꽂힌 프린터는 " + to + " 에 있음 — 그 자리로 다시 연결하면 됩니다");
                else lines.Add("옮길 수 있는 USB 자리: " + string.Join(", ", candidates) + " — 고치기 전에 골라 주세요");
                if (x.IsDefault) lines.Add("기본 프린터");

                var f = new Finding
                {
                    Id = PortPrefix + x.Name, Category = Category.Printer, Severity = Severity.Danger,
                    Title = x.Name + " — USB 연결이 끊김",
                    Detail = string.Join(Sep, lines),
                    FixKind = "printer-port",
                    FixLabel = to != null ? to + " 로 다시 연결" : "USB 자리 골라 다시 연결",
                };
                f.Data["printer"] = x.Name;
                f.Data["from"] = x.Port.Trim();
                // "to" is written only when one target was chosen; otherwise the fixer needs a
                // pick from the comma-joined candidates.
                if (to != null) f.Data["to"] = to;
                f.Data["candidates"] = string.Join(",", candidates);
                // 옮길 자리를 쓰던 사본 — 사본을 지운 뒤 이 줄이 실패하면 사본을 되살리라고 알린다(FixRunner)
                if (live.Count == 1) f.Data["liveCopy"] = live[0].Name;
                list.Add(f);
            }
        }

        private static Finding CopyRow(PrinterInfo copy, PrinterInfo original, bool live)
        {
            var lines = new List<string>
            {
                "「" + original.Name + "」 와 드라이버가 같은 사본",
                "USB 자리를 바꿔 꽂으면 윈도우가 새로 만듦 — 인쇄 창에 같은 프린터가 여럿 보이는 까닭",
            };
            // Live means this copy's port is present, so this copy is the one now printing.
            if (live) lines.Add("지금 인쇄되는 쪽");
            if (copy.IsDefault) lines.Add("기본 프린터");
            if (copy.IsShared) lines.Add("공유 중");
            var f = new Finding
            {
                Id = CopyPrefix + copy.Name, Category = Category.Printer, Severity = Severity.Caution,
                Title = copy.Name + " — 같은 프린터의 사본",
                Detail = string.Join(Sep, lines),
                FixKind = "printer-copy-delete",
                FixLabel = "사본 지우기",
            };
            f.Data["printer"] = copy.Name;
            f.Data["original"] = original.Name;
            // A null port is recorded as "".
            f.Data["port"] = (copy.Port ?? "").Trim();
            // The flags are written as the text true or false.
            f.Data["liveCopy"] = live ? "true" : "false";
            f.Data["isDefault"] = copy.IsDefault ? "true" : "false";
            f.Data["isShared"] = copy.IsShared ? "true" : "false";
            return f;
        }

        private static void JudgeSpool(List<PrinterInfo> printers, bool? running, List<Finding> list)
        {
            var stuck = printers.Where(x => x.StuckJobs > 0).ToList();
            // The total of stuck jobs across printers, for example 2 + 3 gives 5.
            int count = stuck.Sum(x => x.StuckJobs);
            var f = new Finding { Id = SpoolId, Category = Category.Printer, FixKind = "spool-clear" };
            // A stopped spooler (false) takes priority over stuck jobs, and unknown (null) falls
            // through to the stuck-job check. With no stuck jobs and a spooler that is not
            // stopped, no row is added.
            if (running == false)
            {
                f.Severity = Severity.Danger;
                f.Title = "인쇄 서비스가 멈춰 있음";
                f.Detail = "인쇄 서비스(스풀러)가 돌지 않아 아무것도 인쇄되지 않음" + Sep + "인쇄 대기를 비우고 다시 켭니다";
                f.FixLabel = "인쇄 서비스 다시 켜기";
            }
            else if (count > 0)
            {
                f.Severity = Severity.Caution;
                f.Title = "멈춘 인쇄 문서 " + count + "건";
                f.Detail = string.Join(", ", stuck.Select(x => x.Name + " " + x.StuckJobs + "건")) + Sep
                           + "인쇄 대기의 문서를 모두 지우고 인쇄 서비스를 다시 켬 — 필요한 문서는 다시 인쇄해야 합니다";
                f.FixLabel = "인쇄 대기 비우기";
            }
            else return;
            // stuck is written in both cases and can be 0 when the spooler is stopped.
            f.Data["stuck"] = count.ToString();
            list.Add(f);
        }

        private static void JudgeDevices(List<string> devices, List<Finding> list)
        {
            if (devices == null) return;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var spec in devices.Where(s => !string.IsNullOrWhiteSpace(s)))
            {
                // "이름|장치 ID" — 장치 ID 가 없으면 이름만
                int bar = spec.IndexOf('|');
                string name = (bar < 0 ? spec : spec.Substring(0, bar)).Trim();
                string pnp = bar < 0 ? "" : spec.Substring(bar + 1).Trim();
                // Example: "Printer A|ID1" gives the name "Printer A" and the key "ID1"; a spec
                // with no '|' uses its name as the key.
                string key = pnp.Length > 0 ? pnp : name;
                // Repeated keys, compared ignoring case, give a single row.
                if (!seen.Add(key)) continue;
                var f = new Finding
                {
                    Id = DevicePrefix + key, Category = Category.Printer, Severity = Severity.Caution,
                    Title = "장치 관리자 오류: " + name,
                    Detail = "장치 관리자에 오류로 표시된 프린터·USB 장치" + Sep + "케이블을 다시 꽂거나 드라이버를 다시 설치해 보세요",
                };
                if (pnp.Length > 0) f.Data["device"] = pnp;
                list.Add(f);
            }
        }

        private static Finding ListRow(List<PrinterInfo> printers, PrinterInputs p)
        {
            // The spooler state has three texts: on (true), stopped (false) and unknown (null).
            var lines = new List<string>
            {
                printers.Count == 0 ? "설치된 프린터 없음"
                    : string.Join(", ", printers.Select(x => x.Name + " (" + (x.Port ?? "").Trim() + (x.IsDefault ? ", 기본" : "") + ")")),
                p.SpoolerRunning == true ? "인쇄 서비스 켜짐" : p.SpoolerRunning == false ? "인쇄 서비스 멈춤" : "인쇄 서비스 모름",
            };
            // The count is the raw list size, including entries that are not USB names or that
            // repeat.
            if (p.PresentUsbPorts == null) lines.Add("꽂힌 USB 프린터를 읽지 못해 연결은 확인하지 못함");
            else lines.Add("꽂힌 USB 프린터 " + p.PresentUsbPorts.Count + "대");
            return new Finding
            {
                Id = ListId, Category = Category.Printer, Severity = Severity.Ok,
                Title = "프린터 " + printers.Count + "대",
                Detail = string.Join(Sep, lines),
            };
        }

        private static PrinterInfo OriginalOf(PrinterInfo x, List<PrinterInfo> printers)
        {
            // The name is trimmed before matching. The lazy group stops before the spaces ahead of
            // the parenthesis, so "Canon (Copy 2)" gives "Canon"; a printer with a blank driver is
            // never a copy.
            var m = CopyName.Match(x.Name.Trim());
            if (!m.Success || m.Groups[1].Value.Length == 0 || string.IsNullOrWhiteSpace(x.Driver)) return null;
            string name = m.Groups[1].Value;
            // ReferenceEquals stops a printer from matching itself as its own original.
            return printers.FirstOrDefault(o => !ReferenceEquals(o, x)
                && string.Equals(o.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)
                && string.Equals((o.Driver ?? "").Trim(), x.Driver.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the copies mapped to this exact original whose own port is a present USB port.
        /// </summary>
        private static List<PrinterInfo> LiveCopies(PrinterInfo original, List<PrinterInfo> printers,
            Dictionary<PrinterInfo, PrinterInfo> originalOf, List<string> present)
            => printers.Where(c => originalOf.TryGetValue(c, out var o) && ReferenceEquals(o, original) && IsLive(c.Port, present)).ToList();

        // 꽂혀 있는 USB 자리인지 — 꽂힌 목록을 못 읽었으면(null) 아니다
        private static bool IsLive(string port, List<string> present)
            => present != null && PrinterRules.IsUsbName(port) && present.Any(q => PrinterRules.Same(q, port));
    }
}
