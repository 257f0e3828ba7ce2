using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace PCSolver.Core.Collect
{
    /// <summary>
    /// Windows 의 복원·백업이 켜져 있는지 - 꺼져 있으면 그 PC 의 파일이 사라진 다음에는
    /// 되돌릴 길이 없다. 읽기만 한다. 켜지도 않고, 복원 지점을 새로 만들지도 않는다.
    ///
    ///   - 시스템 복원 : 정책·레지스트리 설정과 복원 지점(WMI, 관리자 권한 필요).
    ///   - 파일 히스토리: 주기적으로 개인 폴더를 다른 드라이브로 보내 두는 Windows 기능.
    ///   - OneDrive    : 사용자 폴더를 클라우드에 자동 보관한다. 계정·백업 폴더는 레지스트리에서 읽는다.
    /// </summary>
    public sealed class BackupStep : ICollectStep
    {
        public string Name => "백업 상태";

        public void Run(ScanContext ctx)
        {
            // Every field starts unknown; each reader below fills only what it could read, so a
            // failed read leaves null rather than "off".
            var b = new BackupStatus();
            int read = 0;

            // The restore switch counts toward "read" but the restore point query does not,
            // because the point count is checked separately through RestorePoints below.
            if (Try("시스템 복원 켜짐", () => ReadRestoreSwitch(b))) read++;

            // Without admin rights the WMI restore point query is not tried at all and the report
            // says rights are needed instead of showing a count.
            if (!ctx.Result.IsAdmin)
            {
                b.RestoreNeedsAdmin = true;
            }
            else
            {
                Try("복원 지점", () => ReadRestorePoints(ctx, b));
            }

            if (Try("파일 히스토리", () => ReadFileHistory(b))) read++;
            if (Try("OneDrive", () => ReadOneDrive(b))) read++;

            // The step fails only when all three readers failed and no restore point count exists
            // either; RestorePoints stays negative until ReadRestorePoints sets it.
            if (read == 0 && b.RestorePoints < 0)
                throw new InvalidOperationException("시스템 복원 · 파일 히스토리 · OneDrive 를 하나도 읽지 못함");

            ctx.Backup = b;
            Log.Write("점검 - 백업 상태",
                "시스템 복원 " + Say(b.RestoreOn)
                + (b.RestoreNeedsAdmin ? ", 복원 지점 권한 필요" : ", 복원 지점 " + b.RestorePoints + "개")
                + ", 파일 히스토리 " + Say(b.FileHistoryOn)
                + ", OneDrive " + Say(b.OneDriveSignedIn)
                + " (백업 폴더 " + (b.OneDriveFolders == null ? "모름" : b.OneDriveFolders.Count + "개") + ")");
        }

        /// <summary>백업 항목 하나를 읽는다. 실패하면 기록만 남기고 false.</summary>
        private static bool Try(string what, Action a)
        {
            // Every exception is turned into false so that one unreadable item never stops the
            // other backup checks.
            try { a(); return true; }
            catch (Exception ex)
            {
                Log.Write("점검 - 백업 상태", what + " 읽기 실패: " + ex.GetType().Name);
                return false;
            }
        }

        private static string          Say(bool? v) { return v == null ? "모름" : (v.Value ? "켜짐" : "꺼짐"); }

        /// <summary>
        /// 시스템 복원 켜짐 여부 - 그룹 정책 DisableSR=1 이면 꺼짐으로 확정하고,
        /// 아니면 RPSessionInterval 값이 있을 때 그 값으로 켜짐/꺼짐을 정한다.
        /// </summary>
        private static void ReadRestoreSwitch(BackupStatus b)
        {
            using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                int? policy = Dword(root, @"SOFTWARE\Policies\Microsoft\Windows NT\SystemRestore", "DisableSR");
                // A policy value of 1 decides the answer, so the per-machine interval is not read
                // and a later restore point count cannot switch it back on.
                if (policy == 1) { b.RestoreOn = false; b.RestorePolicyOff = true; return; }

                int? interval = Dword(root, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore",
                                 "RPSessionInterval");
                // When the value is missing, RestoreOn stays null (unknown); it is never set to
                // false here.
                if (interval != null) b.RestoreOn = interval != 0;
            }
        }

        /// <summary>
        /// 복원 지점 개수와 마지막 생성 시각 - 관리자 권한이 있을 때만 부른다 (호출부에서 보장).
        /// root\default 접근이 거부되면 권한 필요로 표시하고 끝낸다.
        /// </summary>
        private static void ReadRestorePoints(ScanContext ctx, BackupStatus b)
        {
            List<Dictionary<string, object>> sr;
            // Only access denied is handled here; any other failure goes up to Try, which logs it
            // and leaves RestorePoints unset.
            try { sr = Wmi.Query(@"root\default", "SELECT CreationTime FROM SystemRestore", ctx.Cancel); }
            catch (ManagementException mex) when (mex.ErrorCode == ManagementStatus.AccessDenied)
            { b.RestoreNeedsAdmin = true; return; }

            DateTime? newest = null;
            foreach (var row in sr)
            {
                string t = Wmi.Str(row, "CreationTime");
                if (t == null) continue;
                // 형식이 어긋나면 이 칸만 건너뛴다
                try
                {
                    // Times are converted to UTC so they can be compared with the other UTC fields
                    // on BackupStatus.
                    var u = ManagementDateTimeConverter.ToDateTime(t).ToUniversalTime();
                    if (newest == null || u > newest.Value) newest = u;
                }
                catch (Exception) { continue; }
            }

            // The count covers every row, including rows whose time could not be parsed.
            b.RestorePoints = sr.Count;
            b.RestoreLastUtc = newest;
            // Restore points prove restore is working unless policy turned it off, so this
            // overrides a missing or zero interval value.
            if (sr.Count > 0 && !b.RestorePolicyOff) b.RestoreOn = true;
        }

        /// <summary>
        /// 파일 히스토리 - 마지막 보호 시각(ProtectedUpToTime)이 있거나 설정 폴더에 파일이 있으면 켜짐.
        /// 미래로 하루를 넘는 시각은 믿지 않는다.
        /// </summary>
        private static void ReadFileHistory(BackupStatus b)
        {
            DateTime? last = null;
            bool configured = false;

            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\FileHistory"))
            {
                object v = key == null ? null : key.GetValue("ProtectedUpToTime");
                if (v != null)
                {
                    configured = true;
                    long ft;
                    // The value is read as text first, so both a numeric registry value and a
                    // string of digits parse the same way.
                    if (long.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out ft) && ft > 0)
                    {
                        try
                        {
                            DateTime t = DateTime.FromFileTimeUtc(ft);
                            // A time more than one day in the future is dropped, but the feature
                            // still counts as configured.
                            if (t <= DateTime.UtcNow.AddDays(1)) last = t;
                        }
                        catch (ArgumentOutOfRangeException) { }
                    }
                }
            }

            string configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                            @"Microsoft\Windows\FileHistory\Configuration");
            bool hasConfig = Directory.Exists(configDir) && Directory.EnumerateFiles(configDir).Any();

            // Either sign is enough to count as on; with neither, this is false, not unknown.
            b.FileHistoryOn = configured || hasConfig;
            b.FileHistoryLastUtc = last;
        }

        /// <summary>
        /// OneDrive — 계정 폴더(UserFolder)가 하나라도 있으면 로그인됨이다.
        /// 바탕화면·문서·사진 가운데 그 계정 폴더 안에 있는 것을 백업 폴더로 센다.
        /// </summary>
        private static void ReadOneDrive(BackupStatus b)
        {
            var accountRoots = new List<string>();

            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive\Accounts"))
            {
                if (key != null)
                {
                    foreach (string sub in key.GetSubKeyNames())
                    {
                        using (var acct = key.OpenSubKey(sub))
                        {
                            string userFolder = acct == null ? null : acct.GetValue("UserFolder") as string;
                            if (!string.IsNullOrWhiteSpace(userFolder))
                                accountRoots.Add(userFolder.Trim().TrimEnd('\\') + @"\");
                        }
                    }
                }
            }

            b.OneDriveSignedIn = accountRoots.Count > 0;
            // With no account there is nothing to compare against, so OneDriveFolders stays null
            // and the log shows "모름".
            if (accountRoots.Count == 0) return;

            var backedUpFolders = new List<string>();

            foreach (var kv in new[] {
                         new KeyValuePair<string, Environment.SpecialFolder>("바탕화면", Environment.SpecialFolder.DesktopDirectory),
                         new KeyValuePair<string, Environment.SpecialFolder>("문서", Environment.SpecialFolder.Personal),
                         new KeyValuePair<string, Environment.SpecialFolder>("사진", Environment.SpecialFolder.MyPictures),
                     })
            {
                string full = Environment.GetFolderPath(kv.Value);
                if (string.IsNullOrEmpty(full)) continue;
                // The same trailing backslash is added here, so a folder that is the account root
                // itself still matches its own prefix.
                string fullDir = full.TrimEnd('\\') + @"\";

                bool inside = accountRoots.Any(r => fullDir.StartsWith(r, StringComparison.OrdinalIgnoreCase));
                if (inside) backedUpFolders.Add(kv.Key);
            }

            // 폴더가 OneDrive 계정 폴더 **안**일 때만 넣는다.
            b.OneDriveFolders = backedUpFolders; // 비어 있으면 = 없음
        }

        private static int? Dword(RegistryKey root, string path, string name)
        {
            using (var k = root.OpenSubKey(path))
            {
                object v = k == null ? null : k.GetValue(name);
                // Only DWORD values are accepted; a string or QWORD value with the same name is
                // treated as absent.
                return v is int ? (int?)v : null;
            }
        }
    }
}
