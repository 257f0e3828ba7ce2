using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PCSolver.Core.Parse;

namespace PCSolver.Core.Collect
{
    /// <summary>
    /// 블루스크린 덤프 파일 — %SystemRoot%\Minidump 의 최근 30일 덤프를 읽어 원인으로 보이는 드라이버를 짚는다.
    /// 관리자 권한이 없으면 폴더를 열 수 없다: 실패가 아니라 "권한이 없어 못 살핌"으로 남긴다.
    /// </summary>
    public sealed class DumpStep : ICollectStep
    {
        private const int Days = 30;
        /// <summary>가장 최근 것부터 이만큼만 읽는다.</summary>
        private const int MaxDumps = 30;

        public string Name => "블루스크린 덤프 파일";

        public void Run(ScanContext ctx)
        {
            if (!ctx.Result.IsAdmin)
            {
                // A partial read, not a failure: DumpCulprits stays null and the crash rows carry
                // the permission note instead.
                ctx.Health.DumpsNeedAdmin = true;
                Log.Write("점검 - " + Name, "관리자 권한이 없어 덤프를 살피지 못함");
                return;
            }

            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var dir = new DirectoryInfo(Path.Combine(windows, "Minidump"));
            var since = DateTime.UtcNow.AddDays(-Days);
            List<FileInfo> files;
            try
            {
                // No Minidump folder means no dumps were written: read, and nothing found.
                files = !dir.Exists ? new List<FileInfo>()
                    : dir.GetFiles("*.dmp").Where(f => f.LastWriteTimeUtc >= since)
                         .OrderByDescending(f => f.LastWriteTimeUtc).Take(MaxDumps).ToList();
            }
            catch (UnauthorizedAccessException)
            {
                ctx.Health.DumpsNeedAdmin = true;
                Log.Write("점검 - " + Name, "덤프 폴더 접근이 거부되어 살피지 못함");
                return;
            }

            var culprits = new List<DumpCulprit>();
            foreach (var f in files)
            {
                ctx.Cancel.ThrowIfCancellationRequested();
                // An oversized file is not read into memory at all.
                if (f.Length > KernelMinidump.MaxBytes) { culprits.Add(new DumpCulprit { Note = KernelMinidump.NoteTooBig }); continue; }
                byte[] bytes = null;
                try { bytes = File.ReadAllBytes(f.FullName); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
                // Null bytes give the "unreadable" note, so a locked dump is still counted as
                // one that could not be read.
                culprits.Add(KernelMinidump.Analyze(bytes, DriverInfo));
            }

            ctx.Health.DumpCulprits = culprits;
            Log.Write("점검 - " + Name, "최근 30일 덤프 " + culprits.Count + "개, 드라이버를 짚은 것 " + culprits.Count(c => c.DriverFile != null)
                + "개, 못 읽은 것 " + culprits.Count(c => c.Params == null) + "개");
        }

        /// <summary>덤프의 드라이버 이름(\SystemRoot\system32\drivers\x.sys 등)으로 실제 파일을 찾아 회사 · 버전 · 날짜를 읽는다.</summary>
        internal static DriverFileInfo DriverInfo(string rawName)
        {
            string path = DriverPath(rawName);
            if (path == null || !File.Exists(path)) return null;
            var v = FileVersionInfo.GetVersionInfo(path);
            return new DriverFileInfo { Company = v.CompanyName, Version = v.FileVersion, FileDate = File.GetLastWriteTimeUtc(path) };
        }

        private static string DriverPath(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            raw = raw.Trim();
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (raw.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase)) return Path.Combine(windows, raw.Substring(12));
            if (raw.StartsWith(@"\??\", StringComparison.Ordinal)) return raw.Substring(4);
            // A bare file name is a driver in the usual drivers folder.
            if (raw.IndexOf('\\') < 0) return Path.Combine(windows, "System32", "drivers", raw);
            if (raw.StartsWith(@"\Windows\", StringComparison.OrdinalIgnoreCase)) return Path.Combine(windows, raw.Substring(9));
            if (raw.Length > 2 && raw[1] == ':') return raw;
            // "system32\drivers\x.sys" is relative to the Windows folder.
            return raw[0] == '\\' ? null : Path.Combine(windows, raw);
        }
    }
}
