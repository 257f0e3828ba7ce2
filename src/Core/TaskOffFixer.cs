/*
 * Turns a scheduled task off without deleting it, and Undo turns it back on. Apply and Undo both
 * check the task path with ValidTask before calling SetTaskEnabled.
 */
using System;

namespace PCSolver.Core
{
    /// <summary>예약 작업 끄기. Microsoft 정식 작업(\Microsoft\…)은 건드리지 못합니다.</summary>
    public sealed class TaskOffFixer : IFixer
    {
        public string Kind { get { return "task-off"; } }

        public FixResult Apply(Finding f, ISystemOps ops, out UndoRecord undo)
        {
            undo = null;
            string task = FixHelp.Get(f, "task");
            if (!ValidTask(task))
                return FixHelp.Fail("이 예약 작업의 위치를 알아볼 수 없어 끄지 않았습니다.");
            if (!ops.SetTaskEnabled(task, false))
                return FixHelp.Fail("예약 작업을 끄지 못했습니다. 이미 없어졌거나 관리자 권한이 필요할 수 있습니다.");
            // Created only after the disable succeeded; "enabled" is written as "true" rather than
            // read from the task.
            undo = new UndoRecord
            {
                Before = new System.Collections.Generic.Dictionary<string, string>
                {
                    { "task", task }, { "enabled", "true" },
                }
            };
            return FixHelp.Ok("예약 작업을 껐습니다. 작업은 지우지 않았습니다.");
        }

        public FixResult Undo(UndoRecord r, ISystemOps ops)
        {
            string task = FixHelp.Get(r, "task");
            // Only records with "enabled" equal to "true" are accepted, the single value Apply
            // writes.
            if (!ValidTask(task) || FixHelp.Get(r, "enabled") != "true")
                return FixHelp.Fail("이 기록이 올바르지 않아 되돌리지 않았습니다.");
            if (!ops.SetTaskEnabled(task, true))
                return FixHelp.Fail("예약 작업을 다시 켜지 못했습니다. 이미 없어졌을 수 있습니다.");
            return FixHelp.Ok("예약 작업을 다시 켰습니다.");
        }

        private static bool ValidTask(string task)
        {
            // A path needs a leading backslash and no trailing one, at most 260 characters, and no
            // ".." or any of /:*?"<>|. For example, "\Tools\Updater" passes, while
            // "\Microsoft\Windows\Defrag" is refused by the case-insensitive prefix check.
            if (string.IsNullOrWhiteSpace(task) || task.Length > 260
                || task[0] != '\\' || task.EndsWith("\\")) return false;
            if (task.Contains("..") || task.IndexOfAny(new[] { '/', ':', '*', '?', '"', '<', '>', '|' }) >= 0)
                return false;
            return !task.StartsWith("\\Microsoft\\", StringComparison.OrdinalIgnoreCase);
        }
    }
}
