using System.IO;

namespace PCSolver.Core
{
    /// <summary>
    /// 윈도우 백신(Microsoft Defender) 빠른 검사를 MpCmdRun 으로 돌린다.
    /// 종료 코드 0 은 깨끗함, 2 는 찾은 것이 있어 「확인 필요」(윈도우 보안 화면에서 처리 결과를 봐야 한다).
    /// 검사는 되돌릴 것이 없고, 다시 점검해도 그 줄은 남는다(FixRunner 의 StayVisibleKinds).
    /// </summary>
    public sealed class DefenderScanFixer : IFixer
    {
        public string Kind { get { return "defender-scan"; } }

        /// <summary>FixPlan.DefenderWarning 의 「최대 30분」.</summary>
        public const int TimeoutMs = 30 * 60 * 1000;

        public const string FoundMessage =
            "검사에서 위험한 것을 찾았습니다. 윈도우 보안의 「바이러스 및 위협 방지」 화면에서 처리 결과를 확인해 주세요";

        private readonly SystemFolders _folders;

        public DefenderScanFixer(SystemFolders folders = null)
        {
            _folders = folders ?? SystemFolders.FromWindows();
        }

        public FixResult Apply(Finding f, ISystemOps ops, out UndoRecord undo)
        {
            undo = null;
            // 32비트로 돌아도 64비트 Program Files 의 것을 쓴다.
            string programFiles = string.IsNullOrEmpty(_folders.ProgramFiles64) ? _folders.ProgramFiles ?? "" : _folders.ProgramFiles64;
            string exe = Path.Combine(programFiles, "Windows Defender", "MpCmdRun.exe");

            ProcResult pr = ops.RunProcess(exe, "-Scan -ScanType 1", TimeoutMs);
            if (pr == null || !pr.Started)
                return FixHelp.Fail("윈도우 백신 검사를 시작하지 못했습니다. 다른 백신을 쓰고 있다면 그 백신으로 검사해 주세요.");
            if (pr.TimedOut)
                return FixHelp.Fail("검사가 30분 안에 끝나지 않았습니다. 윈도우 보안 화면에서 검사 결과를 확인해 주세요.");
            if (pr.ExitCode == 0)
                return FixHelp.Ok("검사를 마쳤습니다. 위험한 것은 찾지 못했습니다.");
            if (pr.ExitCode == 2)
                return new FixResult { Ok = true, NeedsAttention = true, Message = FoundMessage };
            return FixHelp.Fail("검사가 끝까지 되지 않았습니다(코드 " + pr.ExitCode + "). 윈도우 보안 화면에서 직접 검사해 주세요.");
        }

        public FixResult Undo(UndoRecord r, ISystemOps ops)
        {
            return FixHelp.Fail("백신 검사는 되돌릴 것이 없습니다.");
        }
    }
}
