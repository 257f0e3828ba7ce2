/*
 * Holds three collection steps. The ProgramStep part shown here defines the registry-source
 * description and the value-conversion helpers. RecentChangesStep reads MSI and Windows Update
 * events from the last 30 days, hands both readers and the installed-program list to
 * RecentChangeParser.Collect, and copies the items, the cap flag and the missing sources into the
 * result. SpaceUseStep adds up the sizes of the hibernation and paging files and of a set of
 * folders, walking each folder on its own task against one shared 20-second stopwatch, then stores
 * the SpaceUse on the context and logs a summary.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PCSolver.Core.Parse;

namespace PCSolver.Core.Collect
{
    /// <summary>레지스트리의 제거 목록(Uninstall)에서 설치된 프로그램을 읽는다.</summary>
    public sealed partial class ProgramStep : ICollectStep
    {
        public string Name { get { return "설치된 프로그램"; } }

        /// <summary>
        /// One registry location to read, given as hive, view and key path prefix, with a Label
        /// string.
        /// </summary>
        private sealed class Source
        {
            public string Label;
            public RegistryHive Hive;
            public RegistryView View;
            public string KeyPathPrefix;
        }

        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Turns any registry value into trimmed text, using ToString for non-strings; null, empty
        /// and whitespace-only values all become null.
        /// </summary>
        private static string Text(object v)
        {
            if (v == null) return null;
            string s = v as string ?? v.ToString();
            s = s.Trim();
            return s.Length > 0 ? s : null;
        }

        /// <summary>
        /// Accepts an int or a numeric string; null, other numeric types and unparsable text all
        /// give 0, so 0 cannot be told apart from a missing value.
        /// </summary>
        private static int ToInt(object v)
        {
            if (v is int) return (int)v;
            int n;
            return v is string && int.TryParse((string)v, out n) ? n : 0;
        }
    }

    /// <summary>
    /// 최근 설치·제거·업데이트 기록.
    ///
    /// 두 출처를 쓴다: Application 로그의 MsiInstaller 1033(설치 완료)·1034(제거 완료)와,
    /// System 로그의 Microsoft-Windows-WindowsUpdateClient 19(업데이트 설치 성공).
    /// </summary>
    public sealed class RecentChangesStep : ICollectStep
    {
        private const string Month = "TimeCreated[timediff(@SystemTime) <= 2592000000]";
        // 범위는 최근 30일이다.
        internal const string MsiQuery = "*[System[Provider[@Name='MsiInstaller'] and (EventID=1033 or EventID=1034) and TimeCreated[timediff(@SystemTime) <= 2592000000]]]";
        internal const string UpdateQuery = "*[System[Provider[@Name='Microsoft-Windows-WindowsUpdateClient'] and (EventID=19) and TimeCreated[timediff(@SystemTime) <= 2592000000]]]";

        public string Name { get { return "최근 설치 · 업데이트 기록"; } }

        /// <summary>
        /// Each log read is passed as a delegate, so Collect controls when it runs; the seen count
        /// from each read is discarded. ctx.Adware.Programs is read at this point and is merged in
        /// as it is.
        /// </summary>
        public void Run(ScanContext ctx)
        {
            // 이벤트 기록과 설치 목록을 합쳐 최근 변경 목록을 만든다.
            var rec = RecentChangeParser.Collect(
                () => { int seen; return CrashLogReader.Read("Application", MsiQuery, (r, at) => RecentChangeParser.Msi(at, r.Id, CrashLogReader.Values(r)), ctx.Cancel, false, out seen); },
                () => { int seen; return CrashLogReader.Read("System", UpdateQuery, (r, at) => RecentChangeParser.WindowsUpdate(at, CrashLogReader.Values(r)), ctx.Cancel, false, out seen); },
                ctx.Adware.Programs,
                Kst.Now(),
                line => Log.Write("점검 - 최근 설치 기록", line));

            // Missing is checked against null by the log line below, which omits the list when it
            // is null.
            ctx.Result.RecentChanges = rec.Items;
            ctx.Result.RecentChangesCapped = rec.Capped;
            ctx.Result.RecentChangesMissing = rec.Missing;
            Log.Write("점검 - 최근 설치 기록", "기록 " + rec.EventCount + "건 + 설치 목록 " + rec.ProgramCount + "건 → " + rec.Items.Count + "건" + (rec.Capped ? " (40건에서 잘림)" : "") + (rec.Missing != null ? " · 못 읽음: " + string.Join(", ", rec.Missing) : ""));
        }
    }

    /// <summary>
    /// 저장공간 사용처 - 폴더마다 크기를 세기만 하고 아무것도 지우지 않는다.
    /// </summary>
    public sealed class SpaceUseStep : ICollectStep
    {
        /// <summary>
        /// This is the total time for all folder walks together. It is measured on one stopwatch
        /// started in Run, not per folder.
        /// </summary>
        public static readonly TimeSpan Budget = TimeSpan.FromSeconds(20);
        private const int OldDays = 90;

        /// https://learn.microsoft.com/en-us/windows/win32/fileio/file-attribute-constants
        /// 클라우드에만 있는 파일 - 읽으면 내려받게 되므로 세지 않는다.
        private const int RecallOnDataAccess = 0x00400000;

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

        public string Name { get { return "저장공간 사용처"; } }

        public void Run(ScanContext ctx)
        {
            var space = new SpaceUse();
            var clock = Stopwatch.StartNew();
            bool isAdmin = ctx.Result.IsAdmin;
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // The root falls back to C:\ only when the Windows folder path is empty; the system
            // files and the recycle bin are looked up on this root.
            string root = Path.GetPathRoot(string.IsNullOrEmpty(windows) ? @"C:\" : windows);
            // A download is old when the later of its creation and last-write times falls before
            // this UTC instant, 90 days back.
            DateTime oldBefore = DateTime.UtcNow.AddDays(-OldDays);

            // 최대 절전·가상 메모리 파일은 크기만 더한다.
            long systemFiles = 0;
            // Each file is tried on its own and errors are ignored, so a file that cannot be read
            // adds 0 instead of failing the item.
            foreach (var file in new[] { "hiberfil.sys", "pagefile.sys", "swapfile.sys" })
            {
                try
                {
                    var fi = new FileInfo(Path.Combine(root, file));
                    if (fi.Exists) systemFiles += fi.Length;
                }
                catch (Exception) { }
            }
            space.Items.Add(new SpaceItem { Kind = "최대 절전 · 가상 메모리 파일", Bytes = systemFiles });

            // 폴더 하나 = 항목 하나. 세기는 나중에 한꺼번에 나란히 돌린다.
            var jobs = new List<Action>();
            // add registers an item only if its folder exists and appends it to space.Items
            // immediately, in declaration order; its size is filled in later by the queued Walk.
            // insideOf names the item whose folder contains this one, as with the received-files
            // folder under Documents.
            Action<string, string, bool, Action<FileInfo>, string> add = (kind, path, cleanable, eachFile, insideOf) =>
            {
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;
                var item = new SpaceItem { Kind = kind, Cleanable = cleanable, InsideOf = insideOf };
                space.Items.Add(item);
                jobs.Add(() => Walk(item, path, ctx, clock, eachFile));
            };

            add("휴지통", Path.Combine(root, "$Recycle.Bin"), true, null, null);
            add("임시 폴더", Path.GetTempPath(), true, null, null);
            // Without admin rights, the Windows temp and update folders are listed with NeedsAdmin
            // and never walked, so they get no size.
            if (isAdmin)
            {
                add("윈도우 임시 폴더", Path.Combine(windows, "Temp"), true, null, null);
                add("윈도우 업데이트 찌꺼기", Path.Combine(windows, @"SoftwareDistribution\Download"), true, null, null);
            }
            else
            {
                space.Items.Add(new SpaceItem { Kind = "윈도우 임시 폴더", NeedsAdmin = true, Cleanable = true });
                space.Items.Add(new SpaceItem { Kind = "윈도우 업데이트 찌꺼기", NeedsAdmin = true, Cleanable = true });
            }

            string downloads = KnownFolder(new Guid("374DE290-123F-4565-9164-39C4925E467B"));
            if (downloads != null)
            {
                // The old-file counters are set to 0 only when the downloads folder resolves;
                // otherwise they are left untouched.
                space.OldDownloads = 0;
                space.OldInstallers = 0;
                add("다운로드", downloads, false, fi =>
                {
                    // Uses the later of the two timestamps, so a file created 100 days ago but
                    // written 10 days ago is not old.
                    var touched = fi.LastWriteTimeUtc > fi.CreationTimeUtc ? fi.LastWriteTimeUtc : fi.CreationTimeUtc;
                    if (touched >= oldBefore) return;
                    // These counters are updated only from the downloads walk, because that is the
                    // only item given an eachFile callback.
                    space.OldDownloads++;
                    space.OldDownloadsBytes += fi.Length;
                    string ext = fi.Extension.ToLowerInvariant();
                    if (ext == ".exe" || ext == ".msi")
                    {
                        space.OldInstallers++;
                        space.OldInstallersBytes += fi.Length;
                    }
                }, null);
            }

            string documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            add("바탕화면", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), false, null, null);
            add("문서", documents, false, null, null);
            if (!string.IsNullOrEmpty(documents))
                add("카카오톡 받은 파일", Path.Combine(documents, "카카오톡 받은 파일"), false, null, "문서");
            add("사진", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), false, null, null);
            add("동영상", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), false, null, null);

            // All walks start at once as pool tasks. WaitAll waits for every one, and the log
            // reports only the first inner exception.
            var tasks = jobs.Select(j => Task.Run(j)).ToArray();
            try
            {
                Task.WaitAll(tasks);
            }
            catch (AggregateException ex)
            {
                // If cancellation caused the failure, the whole step is cancelled; any other
                // failure leaves that item's Bytes unset by the walk, and the step still
                // completes.
                if (ctx.Cancel.IsCancellationRequested)
                    throw new OperationCanceledException(ctx.Cancel);
                Log.Write("점검 - 저장공간 사용처", "한 칸 세기 실패: " + ex.InnerException?.GetType().Name);
            }

            ctx.Space = space;
            var parts = new List<string>();
            // Each item logs as needing admin, as unknown when Bytes is negative, or as its size
            // with a more-than suffix when the walk stopped at the budget.
            foreach (var item in space.Items)
                parts.Add(item.Kind + " " + (item.NeedsAdmin ? "권한 필요" : item.Bytes < 0 ? "모름" : SpaceJudge.Size(item.Bytes) + (item.Partial ? " 이상" : "")));
            Log.Write("점검 - 저장공간 사용처", string.Join(", ", parts) + ", 90일 넘은 다운로드 " + space.OldDownloads + "개 ("
                + clock.Elapsed.TotalSeconds.ToString("0.0") + "초)");
        }

        // 폴더 아래 파일 크기를 더한다. 시간이 Budget을 넘으면 센 데까지만 적고 "이상"으로 둔다.
        private static void Walk(SpaceItem item, string path, ScanContext ctx, Stopwatch clock, Action<FileInfo> eachFile)
        {
            // This is a depth-first walk with an explicit stack. A directory that cannot be listed
            // is skipped, and an error partway through a listing drops the rest of that directory
            // while the walk carries on.
            long total = 0;
            int seen = 0;
            var pending = new Stack<DirectoryInfo>();
            pending.Push(new DirectoryInfo(path));
            while (pending.Count > 0)
            {
                var dir = pending.Pop();
                IEnumerable<FileSystemInfo> entries;
                try { entries = dir.EnumerateFileSystemInfos(); }
                catch (Exception) { continue; }

                try
                {
                    foreach (var entry in entries)
                    {
                        // Cancellation and the shared budget are checked every 500 entries, files
                        // and directories together (e.g. at 500, 1000, 1500). Once the budget is
                        // spent, the bytes counted so far are stored and Partial is set.
                        if (++seen % 500 == 0)
                        {
                            ctx.Cancel.ThrowIfCancellationRequested();
                            if (clock.Elapsed > Budget)
                            {
                                item.Bytes = total;
                                item.Partial = true;
                                return;
                            }
                        }

                        // 연결 지점(정션·링크) 폴더는 따라가지 않는다.
                        if ((entry.Attributes & FileAttributes.ReparsePoint) != 0 && (entry.Attributes & FileAttributes.Directory) != 0) continue;

                        var sub = entry as DirectoryInfo;
                        if (sub != null) { pending.Push(sub); continue; }

                        var file = entry as FileInfo;
                        if (file == null) continue;
                        // Cloud-only and offline files are skipped by attribute, so counting never
                        // triggers a download and their size is left out.
                        if ((file.Attributes & (FileAttributes)RecallOnDataAccess) != 0 || (file.Attributes & FileAttributes.Offline) != 0) continue;
                        total += file.Length;
                        if (eachFile != null) eachFile(file);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { }
            }
            // Reached only when every directory was processed within the budget, so Partial stays
            // unset.
            item.Bytes = total;
        }

        private static string KnownFolder(Guid id)
        {
            IntPtr raw = IntPtr.Zero;
            try
            {
                // A nonzero result means no path. The buffer is freed in finally whenever one was
                // returned.
                if (SHGetKnownFolderPath(id, 0, IntPtr.Zero, out raw) != 0) return null;
                return Marshal.PtrToStringUni(raw);
            }
            catch (Exception) { return null; }
            finally
            {
                if (raw != IntPtr.Zero) Marshal.FreeCoTaskMem(raw);
            }
        }
    }
}
