/*
 * Deletes the printer copy named by Data["printer"] after recording its driver, port, print
 * processor and datatype in the UndoRecord, and Undo adds a printer of that name back from the
 * record. Apply deletes only when both driver and port were read, so a record it writes holds
 * everything AddPrinter needs. Undo refuses to overwrite a different printer that already has the
 * name.
 */
using System.Collections.Generic;

namespace PCSolver.Core
{
    /// <summary>
    /// 프린터 사본 지우기 — 「(사본 1)」 · 「(1 복사)」 처럼 다시 꽂을 때 생긴 사본(Data["printer"])을 지운다.
    /// 지우기 전의 드라이버 · 포트 · 인쇄 처리기 · 데이터 형식을 기록해 두었다가 되돌리면 같은 이름으로 다시 만든다.
    /// 기본 프린터 · 공유 설정은 되돌려지지 않는다(FixPlan 의 경고).
    /// </summary>
    public sealed class PrinterCopyDeleteFixer : IFixer
    {
        public string Kind { get { return "printer-copy-delete"; } }

        public FixResult Apply(Finding f, ISystemOps ops, out UndoRecord undo)
        {
            undo = null;
            // The name is trimmed here and stored trimmed in the record, which is the value Undo
            // reads back.
            string printer = FixHelp.Get(f, "printer").Trim();
            if (printer.Length == 0)
                return FixHelp.Fail("어느 프린터 사본인지 알아볼 수 없어 손대지 않았습니다.");

            string driver = ops.GetPrinterDriver(printer);
            string port = ops.GetPrinterPort(printer);
            // When neither driver nor port can be read, the printer counts as already gone: the
            // result is Ok, undo stays null and nothing is recorded.
            if (string.IsNullOrEmpty(driver) && string.IsNullOrEmpty(port))
                return FixHelp.Ok("이 프린터 사본은 이미 없습니다.");
            // 되살릴 때 쓸 값을 읽지 못하면 지우지 않는다.
            if (string.IsNullOrEmpty(driver) || string.IsNullOrEmpty(port))
                return FixHelp.Fail("프린터 사본의 설정을 읽지 못해 지우지 않았습니다.");

            // A missing print processor or datatype is recorded as "", which Undo turns back into
            // null for AddPrinter.
            var before = new Dictionary<string, string>
            {
                { "printer", printer }, { "driver", driver }, { "port", port },
                { "printProcessor", ops.GetPrinterPrintProcessor(printer) ?? "" },
                { "datatype", ops.GetPrinterDatatype(printer) ?? "" }
            };
            if (!ops.DeletePrinter(printer))
                return FixHelp.Fail("프린터 사본을 지우지 못했습니다. 인쇄 중인 문서가 있거나 관리자 권한이 필요할 수 있습니다.");

            // undo is set only after the delete succeeded; every earlier return leaves it null.
            undo = new UndoRecord { Before = before };
            return FixHelp.Ok("프린터 사본 「" + printer + "」 을(를) 지웠습니다.");
        }

        /// <summary>같은 이름의 프린터가 없을 때만 기록대로 다시 만든다.</summary>
        public FixResult Undo(UndoRecord r, ISystemOps ops)
        {
            string printer = FixHelp.Get(r, "printer");
            string driver = FixHelp.Get(r, "driver");
            string port = FixHelp.Get(r, "port");
            if (printer.Length == 0 || driver.Length == 0 || port.Length == 0)
                return FixHelp.Fail("이 기록이 올바르지 않아 되돌리지 않았습니다.");

            string nowDriver = ops.GetPrinterDriver(printer);
            if (!string.IsNullOrEmpty(nowDriver))
            {
                // The driver is compared exactly with ==, the port through PrinterRules.Same. A
                // match means the printer was already restored, so the result is Ok and nothing is
                // added.
                if (nowDriver == driver && PrinterRules.Same(ops.GetPrinterPort(printer), port))
                    return FixHelp.Ok("이 프린터는 이미 돌아와 있습니다.");
                return FixHelp.Fail("같은 이름의 프린터가 이미 있어 덮어쓰지 않았습니다.");
            }

            string processor = FixHelp.Get(r, "printProcessor");
            string datatype = FixHelp.Get(r, "datatype");
            // Empty recorded values become null so that AddPrinter receives no blank processor or
            // datatype.
            if (!ops.AddPrinter(printer, driver, port, processor.Length == 0 ? null : processor, datatype.Length == 0 ? null : datatype))
                return FixHelp.Fail("프린터 사본을 다시 만들지 못했습니다. 드라이버가 지워졌거나 관리자 권한이 필요할 수 있습니다.");
            return FixHelp.Ok("프린터 「" + printer + "」 을(를) 다시 만들었습니다.");
        }
    }
}
