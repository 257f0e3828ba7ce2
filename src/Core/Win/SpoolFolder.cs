using System;
using System.IO;
using System.Threading;

namespace PCSolver.Core.Win
{
    /// <summary>인쇄 대기 파일(.SPL · .SHD)이 쌓이는 폴더를 비운다. 인쇄 서비스를 멈춘 뒤에 부른다.</summary>
    internal static class SpoolFolder
    {
        /// <summary>몇 번 · 얼마 간격으로 다시 지워 볼지.</summary>
        public sealed class Retry
        {
            public int Attempts { get; }
            public TimeSpan Wait { get; }
            public Retry(int attempts, TimeSpan wait) { Attempts = attempts; Wait = wait; }
        }

        /// <summary>
        /// 멈춘 인쇄 서비스가 파일을 놓기까지 잠깐 걸린다 — 잠긴 파일은 0.5초 간격으로 다섯 번까지 다시 지워 본다.
        /// </summary>
        public static readonly Retry RetryForRealSpooler = new Retry(5, TimeSpan.FromMilliseconds(500));

        /// <summary>%SystemRoot%\System32\spool\PRINTERS</summary>
        public static string PrintersFolder()
        {
            return Path.Combine(Environment.SystemDirectory, "spool", "PRINTERS");
        }

        /// <summary>
        /// 폴더 바로 아래 파일을 모두 지우고 지운 수를 돌려준다. 폴더를 못 읽거나 하나라도 끝내 남으면 -1.
        /// 없는 폴더는 지울 것이 없는 것(0).
        /// </summary>
        public static int DeleteIn(string folder, Retry retry)
        {
            string[] files;
            try
            {
                if (!Directory.Exists(folder)) return 0;
                files = Directory.GetFiles(folder);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Write("인쇄 대기 비우기", "폴더를 읽지 못함: " + ex.GetType().Name);
                return -1;
            }

            int deleted = 0, left = 0;
            foreach (var file in files)
            {
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                        deleted++;
                        break;
                    }
                    catch (FileNotFoundException) { break; }     // 그 사이 사라짐 — 지울 것이 없다
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        if (attempt >= retry.Attempts)
                        {
                            left++;
                            Log.Write("인쇄 대기 비우기", Path.GetFileName(file) + " 를 지우지 못함: " + ex.GetType().Name);
                            break;
                        }
                        Thread.Sleep(retry.Wait);
                    }
                }
            }
            return left > 0 ? -1 : deleted;
        }
    }
}
