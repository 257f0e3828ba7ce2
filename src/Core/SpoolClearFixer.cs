using System;
using System.Collections.Generic;
using System.Threading;

namespace PCSolver.Core
{
    /// <summary>
    /// 인쇄 대기 비우기 — 인쇄 서비스(Spooler)를 멈추고 대기 파일을 지운 뒤 다시 켠다.
    /// 멈추기를 청한 뒤에는 멈추지 못하든, 취소되든, 지우기가 실패하든, 도중에 예외가 나든
    /// 인쇄 서비스와 함께 멈춘 서비스를 다시 켜 둔다.
    /// 지운 문서는 다시 지을 수 없어 되돌리기 기록이 없다.
    /// </summary>
    public sealed class SpoolClearFixer : IFixer
    {
        public string Kind { get { return "spool-clear"; } }

        public const string Service = "Spooler";
        public const int TimeoutMs = 30000;

        public FixResult Apply(Finding f, ISystemOps ops, out UndoRecord undo)
        {
            undo = null;
            if (ops.IsServiceDisabled(Service))
                return FixHelp.Fail("인쇄 서비스가 「사용 안 함」 으로 정해져 있어 손대지 않았습니다. 서비스 화면에서 확인해 주세요.");

            // 인쇄 서비스를 멈추면 그에 기대는 서비스도 함께 멈춘다 — 다시 켤 목록을 먼저 적어 둔다.
            List<string> dependents = ops.RunningDependents(Service) ?? new List<string>();
            bool stopped = false, cancelled = false, restarted = false;
            int deleted = -1;
            var notStarted = new List<string>();
            try
            {
                stopped = !ops.IsServiceRunning(Service) || ops.StopService(Service, TimeoutMs);
                if (stopped) deleted = ops.DeleteSpoolFiles();
            }
            catch (OperationCanceledException) { cancelled = true; }
            finally
            {
                // 멈추기를 눌렀어도 다시 켜기는 끝까지 기다린다 — 그동안 취소 신호를 내려 둔다.
                var aware = ops as ICancelAware;
                CancellationToken token = aware == null ? CancellationToken.None : aware.Cancel;
                if (aware != null) aware.Cancel = CancellationToken.None;
                try
                {
                    restarted = ops.StartService(Service, TimeoutMs);
                    if (restarted)
                        foreach (string d in dependents)
                            if (!ops.StartService(d, TimeoutMs)) notStarted.Add(d);
                }
                finally { if (aware != null) aware.Cancel = token; }
            }

            FixResult done;
            if (cancelled)
                done = FixHelp.Fail("취소되어 인쇄 대기를 비우지 않았습니다. " + (restarted
                    ? "인쇄 서비스는 다시 켜 두었습니다."
                    : "인쇄 서비스가 꺼져 있을 수 있으니 PC 를 다시 시작해 주세요."));
            else if (!stopped)
                done = FixHelp.Fail("인쇄 서비스를 멈추지 못해 인쇄 대기를 비우지 않았습니다. PC 를 다시 시작한 뒤 다시 해 보세요.");
            else if (!restarted)
                done = FixHelp.Fail(deleted < 0
                    ? "인쇄 대기 파일을 지우지 못했고 인쇄 서비스도 다시 켜지 못했습니다. PC 를 다시 시작해 주세요."
                    : "인쇄 대기는 비웠지만 인쇄 서비스를 다시 켜지 못했습니다. PC 를 다시 시작해 주세요.");
            else if (deleted < 0)
                done = FixHelp.Fail("인쇄 대기 파일을 지우지 못했습니다. 인쇄 서비스는 다시 켜 두었습니다.");
            else
                done = FixHelp.Ok("인쇄 대기 파일 " + deleted + "개를 지우고 인쇄 서비스를 다시 켰습니다. 필요한 문서는 다시 인쇄해 주세요.");
            if (notStarted.Count > 0)
            {
                done.NeedsAttention = true;
                done.Message += " 다만 함께 멈춘 서비스(" + string.Join(", ", notStarted) + ")를 다시 켜지 못했습니다.";
            }
            return done;
        }

        public FixResult Undo(UndoRecord r, ISystemOps ops)
        {
            return FixHelp.Fail("지운 인쇄 대기 문서는 되돌릴 수 없습니다.");
        }
    }
}
