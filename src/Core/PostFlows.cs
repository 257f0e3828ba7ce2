using System;
using System.Threading.Tasks;

namespace PCSolver.Core
{
    /// <summary>
    /// 점검이 끝난 뒤 — 결과를 남기는 동안에도 점검 중(Busy.Scanning)으로 두어 다른 일이 끼지 못하게
    /// 하고, 끝나면 문을 비운 다음 done 을 부른다.
    /// </summary>
    public static class PostScanFlow
    {
        public static async Task FinishAsync(BusyGate gate, Func<Task> save, Action done)
        {
            try { await save(); }
            finally
            {
                gate.Release(Busy.Scanning);
                done();
            }
        }
    }

    /// <summary>
    /// 고친 뒤 — 다시 점검 결과 남기기 → 고친 결과 남기기 → (연결돼 있으면) 올리기. 남기는 동안은
    /// 고치는 중(Busy.Fixing), 올리는 동안은 Busy.Uploading 이다. 올리기가 실패하면 uploaded 에
    /// null 을 넘긴다. 어느 길로 끝나도 문을 비운 다음 done 을 부른다.
    /// </summary>
    public static class PostFixFlow
    {
        public static async Task RunAsync(BusyGate gate, Func<Task> saveRescan, Func<Task> saveFixReport,
            Func<bool> canUpload, Func<Task<UploadSummary>> upload,
            Action done, Action uploading, Action<UploadSummary> uploaded)
        {
            var mine = Busy.Fixing;
            try
            {
                await saveRescan();
                await saveFixReport();
                if (!canUpload() || !gate.Move(Busy.Fixing, Busy.Uploading)) return;
                mine = Busy.Uploading;
                uploading();
                UploadSummary sum = null;
                try { sum = await upload(); }
                catch (Exception ex) { Log.Write("고친 결과 올리기", "실패: " + ex.GetType().Name); }
                uploaded(sum);
            }
            finally
            {
                gate.Release(mine);
                done();
            }
        }
    }
}
