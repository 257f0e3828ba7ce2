using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace PCSolver.Core.Win
{
    /// <summary>
    /// 프로그램 하나를 돌리고 끝나기를 기다린다(지우기 프로그램 등). 작업 개체(Job)에 넣어
    /// 그 프로그램이 띄운 다른 프로그램까지 지켜본다 — 끝난 뒤에도 남은 것은 끄지 않고 알리기만 한다.
    /// </summary>
    internal static class ProcessRunner
    {
        /// <summary>본 프로그램이 끝난 뒤, 그것이 띄운 프로그램이 마저 끝나기를 기다리는 최대 시간.</summary>
        private static readonly TimeSpan Settle = TimeSpan.FromSeconds(30);
        private const int JobObjectBasicAccountingInformation = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct JOBOBJECT_BASIC_ACCOUNTING_INFORMATION
        {
            public long TotalUserTime;
            public long TotalKernelTime;
            public long ThisPeriodTotalUserTime;
            public long ThisPeriodTotalKernelTime;
            public uint TotalPageFaultCount;
            public uint TotalProcesses;
            public uint ActiveProcesses;
            public uint TotalTerminatedProcesses;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateJobObject(IntPtr attributes, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool QueryInformationJobObject(IntPtr job, int infoClass,
            out JOBOBJECT_BASIC_ACCOUNTING_INFORMATION info, int length, IntPtr returnLength);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        public static ProcResult Run(string file, string args, int timeoutMs)
        {
            var result = new ProcResult();
            var psi = new ProcessStartInfo(file, args ?? "")
            {
                UseShellExecute = false,
                // The folder of the program is its working folder, as when it is started from
                // Explorer; uninstallers often look for files beside themselves.
                WorkingDirectory = SafeDir(file),
            };
            IntPtr job = IntPtr.Zero;
            Process p = null;
            try
            {
                try { p = Process.Start(psi); }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException || ex is FileNotFoundException)
                {
                    Log.Write("프로그램 실행", Path.GetFileName(file ?? "") + " 시작 실패: " + ex.Message);
                    return result;
                }
                if (p == null) return result;
                result.Started = true;

                // Without the job, programs it starts cannot be followed, so a quick exit of the
                // first program cannot be taken to mean the work is done.
                bool tracked = false;
                try
                {
                    job = CreateJobObject(IntPtr.Zero, null);
                    tracked = job != IntPtr.Zero && AssignProcessToJobObject(job, p.Handle);
                }
                catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException || ex is InvalidOperationException) { tracked = false; }

                var clock = Stopwatch.StartNew();
                if (!p.WaitForExit(Math.Max(0, timeoutMs)))
                {
                    // Left running: an uninstaller still waiting on the customer's screen must
                    // not be killed.
                    result.TimedOut = true;
                    return result;
                }
                result.ExitCode = p.ExitCode;

                if (!tracked)
                {
                    result.CompletionUnconfirmed = true;
                    return result;
                }
                long left = Math.Max(0, timeoutMs - clock.ElapsedMilliseconds);
                var settleUntil = clock.Elapsed + TimeSpan.FromMilliseconds(Math.Min(left, Settle.TotalMilliseconds));
                uint active;
                while ((active = ActiveIn(job)) > 0 && clock.Elapsed < settleUntil)
                    Thread.Sleep(200);
                // uint.MaxValue means the job could not be read, which is no proof either way.
                if (active == uint.MaxValue) result.CompletionUnconfirmed = true;
                else if (active > 0) result.LeftoverProcesses = true;
                return result;
            }
            finally
            {
                if (p != null) p.Dispose();
                // Closing the job does not end what is in it: no kill-on-close limit is set.
                if (job != IntPtr.Zero) CloseHandle(job);
            }
        }

        private static uint ActiveIn(IntPtr job)
        {
            JOBOBJECT_BASIC_ACCOUNTING_INFORMATION info;
            if (!QueryInformationJobObject(job, JobObjectBasicAccountingInformation, out info,
                    Marshal.SizeOf(typeof(JOBOBJECT_BASIC_ACCOUNTING_INFORMATION)), IntPtr.Zero))
                return uint.MaxValue;
            return info.ActiveProcesses;
        }

        private static string SafeDir(string file)
        {
            try
            {
                var dir = Path.GetDirectoryName(file ?? "");
                return string.IsNullOrEmpty(dir) || !Directory.Exists(dir) ? "" : dir;
            }
            catch (ArgumentException) { return ""; }
        }
    }
}
