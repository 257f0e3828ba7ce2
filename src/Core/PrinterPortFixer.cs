/*
 * Moves a printer onto the live USB port named by the finding's "to" value, and lets a later undo
 * put it back. Apply checks the inputs and reads the printer's current port. It changes the port
 * only when it differs from the target. It hands back an undo record only after that change
 * succeeds. Undo reverses the move only while the printer still sits on the port Apply gave it.
 */
using System.Collections.Generic;

namespace PCSolver.Core
{
    /// <summary>
    /// 프린터 다시 연결 — 없어진 USB 자리를 쓰는 프린터를 점검이 찾은(또는 고객이 고른) 산 USB 자리(Data["to"])로 옮긴다.
    /// 되돌리면 옮기기 전 자리로 돌려놓는다.
    /// </summary>
    public sealed class PrinterPortFixer : IFixer
    {
        public string Kind { get { return "printer-port"; } }

        public FixResult Apply(Finding f, ISystemOps ops, out UndoRecord undo)
        {
            // Every early return leaves undo null, so a refused or no-op apply has nothing to
            // reverse, and neither does the "already connected" success.
            undo = null;
            string printer = FixHelp.Get(f, "printer").Trim();
            string to = FixHelp.Get(f, "to").Trim();
            // The target must look like "USB" plus three digits (e.g. "USB002"), and the printer
            // name must not be blank, or the system is left untouched.
            if (printer.Length == 0 || !PrinterRules.IsUsbName(to))
                return FixHelp.Fail("어느 프린터를 어느 USB 자리로 옮길지 알아볼 수 없어 손대지 않았습니다.");

            string port = ops.GetPrinterPort(printer);
            if (string.IsNullOrEmpty(port))
                return FixHelp.Fail("「" + printer + "」 프린터를 찾지 못했습니다. 이미 지워졌을 수 있으니 다시 점검해 주세요.");
            // The comparison ignores edges and case, so a current port of "usb002 " counts as
            // already on "USB002".
            if (PrinterRules.Same(port, to))
                return FixHelp.Ok("이미 " + to + " 에 연결돼 있습니다.");

            if (!ops.SetPrinterPort(printer, to))
                return FixHelp.Fail("프린터 연결을 옮기지 못했습니다. 관리자 권한으로 실행했는지 확인해 주세요.");

            // The record keeps the port read before the move plus the target, so Undo can tell
            // whether someone changed the port since.
            undo = new UndoRecord
            {
                Before = new Dictionary<string, string> { { "printer", printer }, { "port", port }, { "to", to } }
            };
            return FixHelp.Ok("「" + printer + "」 을(를) " + to + " 로 다시 연결했습니다. 시험 인쇄를 해 보세요.");
        }

        /// <summary>프린터가 아직 옮긴 그 자리에 있을 때만 원래 자리로 돌린다.</summary>
        public FixResult Undo(UndoRecord r, ISystemOps ops)
        {
            string printer = FixHelp.Get(r, "printer");
            string port = FixHelp.Get(r, "port");
            string to = FixHelp.Get(r, "to");
            if (printer.Length == 0 || port.Length == 0 || !PrinterRules.IsUsbName(to))
                return FixHelp.Fail("이 기록이 올바르지 않아 되돌리지 않았습니다.");

            string current = ops.GetPrinterPort(printer);
            if (string.IsNullOrEmpty(current))
                return FixHelp.Fail("「" + printer + "」 프린터가 이제 없어 되돌리지 않았습니다.");
            // If the port is back on the original, report success; if it is now neither the
            // original nor the target (moved USB001→USB002, later set to USB003), refuse rather
            // than overwrite that newer choice.
            if (PrinterRules.Same(current, port)) return FixHelp.Ok("이미 원래 자리에 연결돼 있습니다.");
            if (!PrinterRules.Same(current, to))
                return FixHelp.Fail("그 사이 프린터 연결이 바뀌어 되돌리지 않았습니다.");
            if (!ops.SetPrinterPort(printer, port))
                return FixHelp.Fail("프린터 연결을 되돌리지 못했습니다. 관리자 권한으로 실행했는지 확인해 주세요.");
            return FixHelp.Ok("「" + printer + "」 을(를) 원래 자리(" + port + ")로 되돌렸습니다.");
        }
    }
}
