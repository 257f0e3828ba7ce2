using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace PCSolver.Core.Collect
{
    // 예약 작업 — 사용자가 심지 않은 작업을 찾는다.
    // 조건 두 개를 묶는다:
    //   1) \Microsoft 아래는 윈도우 제품이 심는 곳이라 건너뛴다.
    //   2) 실행 동작이 여럿이면 첫 번째만 기록하고 따로 센다.
    // 관리자 아님·폴더 접근 실패는 목록이 잘렸다는 뜻이라 0건을 돌려주지 않는다 (놓침 방향).
    //
    // TaskScheduler 2.0(ITaskService) — 지연 바인딩(dynamic)으로만 쓴다.

    public sealed partial class TaskStep : ICollectStep
    {
        public string Name => "예약 작업";

        private int _failedFolders;   // 폴더 열거 실패 — 그 폴더 안을 읽지 못했다는 뜻
        private int _unreadable;       // 작업 하나를 읽지 못함
        private int _multiExec;        // 실행 동작이 2개 이상 — 어느 쪽이 주체인지 못 고른다
        private int _hidden;            // 숨김으로 등록된 작업

        private const int TaskEnumHidden = 1;  // TASK_ENUM_HIDDEN — 숨긴 작업까지 조회
        private const int ActionExec = 0;      // TASK_ACTION_EXEC

        public void Run(ScanContext ctx)
        {
            // Counters are reset on every Run so a reused instance does not add to the previous
            // totals.
            _failedFolders = _unreadable = _multiExec = _hidden = 0;

            var type = Type.GetTypeFromProgID("Schedule.Service");
            if (type == null)
                throw new InvalidOperationException("작업 스케줄러(Schedule.Service)를 찾지 못함");

            dynamic service = Activator.CreateInstance(type);
            try
            {
                service.Connect();
                Walk(service.GetFolder(@"\"), ctx);

            }
            finally
            {
                // Runs even when Walk throws, so the service object is always released.
                Marshal.FinalReleaseComObject(service);
            }

            var tasks = ctx.Adware.Tasks;
            bool notAdmin = !ctx.Result.IsAdmin;

            Log.Write("점검 - 예약 작업",
                "작업 " + tasks.Count + "개 (켜짐 " + tasks.Count(x => x.Enabled)
                + ", 숨김 " + _hidden + "), 실행 동작이 여럿인 작업 " + _multiExec
                + (_unreadable > 0 ? ", 내용을 못 읽은 작업 " + _unreadable : "")
                + (_failedFolders > 0 ? ", 못 연 폴더 " + _failedFolders : "")
                + (notAdmin ? ", 관리자 권한이 없어 일부 작업이 목록에서 빠졌을 수 있음" : ""));

            // Any failed folder, unreadable task or missing admin right means the list may be
            // short, so this throws even after logging the tasks it did collect.
            if (_failedFolders > 0 || _unreadable > 0 || notAdmin)
                throw new InvalidOperationException(
                    "예약 작업 일부를 읽지 못함 (폴더 " + _failedFolders + ", 작업 " + _unreadable
                    + (notAdmin ? ", 관리자 아님" : "") + ")");
        }

        private static bool IsMicrosoftFolder(string path)
        {
            // Matches the folder itself or anything under it with a trailing backslash, so a
            // sibling such as "\MicrosoftX" is not treated as a Microsoft folder.
            return string.Equals(path, @"\Microsoft", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase);
        }

        private void ReadTask(dynamic task, ScanContext ctx)
        {
            var info = new ScheduledTaskInfo();

            try { info.Path = task.Path; info.Enabled = task.Enabled; }
            catch (Exception e)
            {
                _unreadable++;
                Log.Write("점검 - 예약 작업", "작업 이름 읽기 실패: " + e.GetType().Name);
                // Without a path there is nothing to record, so the task is counted as unreadable
                // but not added.
                return;
            }

            try
            {
                dynamic definition = task.Definition;

                string author = definition.RegistrationInfo.Author;
                info.Author = string.IsNullOrWhiteSpace(author) ? null : author.Trim();

                try
                {
                    // A failed Hidden read only affects this count, so it is ignored.
                    if (definition.Settings.Hidden) _hidden++;
                }
                catch { }

                int execCount = 0;
                foreach (dynamic action in definition.Actions)
                {
                    if ((int)action.Type != ActionExec)
                        continue;

                    execCount++;
                    // Uses continue rather than break so that later exec actions are still counted
                    // toward _multiExec.
                    if (execCount > 1)
                        continue;  // 2개 이상이면 첫 번째만 기록한다
                    string command = action.Path;
                    string arguments = action.Arguments;
                    info.Command = string.IsNullOrWhiteSpace(command)
                        ? null
                        : Environment.ExpandEnvironmentVariables(command.Trim());
                    info.Arguments = string.IsNullOrWhiteSpace(arguments)
                        ? null
                        : arguments;
                }

                if (execCount > 1)
                    _multiExec++;
            }
            catch (Exception e)
            {
                // 정의를 다 읽지 못하면 실행 동작을 평가할 수 없다 — 절반만 읽은 값으로
                // 판정하지 않도록 Command·Arguments를 비운다.
                _unreadable++;
                info.Command = null;
                info.Arguments = null;
                Log.Write("점검 - 예약 작업", "작업 내용 읽기 실패: " + e.GetType().Name);
            }

            // Added even when the definition failed, so the task still appears by path with a null
            // Command.
            ctx.Adware.Tasks.Add(info);
        }
    }
}
