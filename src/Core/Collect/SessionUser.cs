/*
 * Decides whether the scan runs under a different account from the desktop user by comparing the
 * current user's SID with the owner of explorer.exe in the same session. ShellSid walks the
 * explorer processes and asks OwnerSid for each owner's SID. OwnerSid opens the process with
 * query-only rights, opens its token and reads the user SID through WindowsIdentity. Every failure
 * along the way yields an empty string, and that empty string goes to AccountCheck.IsDifferent
 * unchanged.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using PCSolver.Core.Parse;

namespace PCSolver.Core.Collect
{
    /// <summary>
    /// 점검이 바탕화면 사용자와 다른 계정(관리자 계정으로 다시 실행 등)으로 도는지 본다.
    /// 그러면 HKCU · LOCALAPPDATA 는 그 사용자의 것이 아니므로 ScanResult.OtherAccount 에 남긴다.
    /// </summary>
    internal static class SessionUser
    {
        /// <summary>
        /// Query rights only, which is what OpenProcessToken with TokenQuery needs.
        /// </summary>
        private const uint ProcessQueryLimitedInformation = 0x1000;
        private const uint TokenQuery = 0x0008;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        public static void Check(ScanResult r, string logTag)
        {
            string shell = ShellSid();
            if (!AccountCheck.IsDifferent(FixHelp.CurrentUserSid(), shell)) return;
            r.OtherAccount = true;
            Log.Write(logTag, "바탕화면 사용자와 다른 계정으로 점검 중 - 이 계정의 설정만 봅니다");
        }

        /// <summary>이 세션의 탐색기(explorer.exe) 주인 SID. 모르면 "".</summary>
        private static string ShellSid()
        {
            try
            {
                // Only explorers in this process's session count; explorers of other logged-on
                // sessions are skipped.
                int session = Process.GetCurrentProcess().SessionId;
                foreach (var p in Process.GetProcessesByName("explorer"))
                {
                    using (p)
                    {
                        if (p.SessionId != session) continue;
                        string sid = OwnerSid(p.Id);
                        // The first explorer whose owner can be read wins; if the SID cannot be
                        // read, the next explorer is tried.
                        if (sid.Length > 0) return sid;
                    }
                }
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException || ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception) { }
            // An empty string means no explorer in this session, or one of the listed errors.
            return "";
        }

        private static string OwnerSid(int pid)
        {
            IntPtr proc = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            // A process that cannot be opened yields an empty string instead of an exception.
            if (proc == IntPtr.Zero) return "";
            try
            {
                IntPtr token;
                if (!OpenProcessToken(proc, TokenQuery, out token)) return "";
                try
                {
                    // The finally blocks close the token and then the process handle on every
                    // path, including the early returns.
                    using (var id = new WindowsIdentity(token))
                        return id.User != null ? id.User.Value : "";
                }
                finally { CloseHandle(token); }
            }
            finally { CloseHandle(proc); }
        }
    }
}
