using System.Collections.Generic;

namespace PCSolver.Core
{
    /// <summary>
    /// 인쇄 대기 비우기 — 인쇄 서비스(Spooler)를 멈추고 대기 파일을 지운 뒤 다시 켠다.
    /// 지우기가 실패하거나 도중에 예외가 나도 인쇄 서비스는 다시 켜 둔다.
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
            if (ops.IsServiceRunning(Service) && !ops.StopService(Service, TimeoutMs))
            {
                ops.StartService(Service, TimeoutMs);
                return FixHelp.Fail("인쇄 서비스를 멈추지 못해 인쇄 대기를 비우지 않았습니다. PC 를 다시 시작한 뒤 다시 해 보세요.");
            }

            int deleted = -1;
            bool restarted = false;
            var notStarted = new List<string>();
            try
            {
                deleted = ops.DeleteSpoolFiles();
            }
            finally
            {
                restarted = ops.StartService(Service, TimeoutMs);
                if (restarted)
                    foreach (string d in dependents)
                        if (!ops.StartService(d, TimeoutMs)) notStarted.Add(d);
            }

            if (!restarted)
                return FixHelp.Fail(deleted < 0
                    ? "인쇄 대기 파일을 지우지 못했고 인쇄 서비스도 다시 켜지 못했습니다. PC 를 다시 시작해 주세요."
                    : "인쇄 대기는 비웠지만 인쇄 서비스를 다시 켜지 못했습니다. PC 를 다시 시작해 주세요.");
            if (deleted < 0)
                return FixHelp.Fail("인쇄 대기 파일을 지우지 못했습니다. 인쇄 서비스는 다시 켜 두었습니다.");

            var done = FixHelp.Ok("인쇄 대기 파일 " + deleted + "개를 지우고 인쇄 서비스를 다시 켰습니다. 필요한 문서는 다시 인쇄해 주세요.");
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
