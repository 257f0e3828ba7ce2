/*
 * Walks the scheduled-task folder tree depth first through late-bound COM objects and hands each
 * task to ReadTask. Any folder matched by IsMicrosoftFolder is skipped along with its whole
 * subtree. A folder whose tasks or subfolders cannot be read adds to _failedFolders and is logged,
 * and cancellation is never swallowed.
 */
using System;

namespace PCSolver.Core.Collect
{
    public sealed partial class TaskStep
    {
        /// <summary>폴더 하나의 작업을 읽고 하위 폴더로 내려간다. \Microsoft 아래는 건너뛴다.</summary>
        private void Walk(dynamic folder, ScanContext ctx)
        {
            ctx.Cancel.ThrowIfCancellationRequested();
            string path = folder.Path;
            if (IsMicrosoftFolder(path)) return;

            try
            {
                foreach (dynamic task in folder.GetTasks(TaskEnumHidden))
                    ReadTask(task, ctx);
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                _failedFolders++;
                Log.Write("점검 - 예약 작업", path + " 폴더의 작업 목록을 못 읽음: " + e.GetType().Name);
            }

            dynamic subs;
            try { subs = folder.GetFolders(0); }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                _failedFolders++;
                Log.Write("점검 - 예약 작업", path + " 의 하위 폴더를 못 읽음: " + e.GetType().Name);
                // Without the subfolder list this branch ends here, and tasks already read from
                // this folder stay read.
                return;
            }
            foreach (dynamic sub in subs)
                Walk(sub, ctx);
        }
    }
}
