/*
 * Holds the program's name and version and manages its data folders: one root under the shared
 * application data folder for normal runs, and a separate root under the program files folder for
 * elevated runs, picked by a cached administrator check. Normal runs go through Ensure, which
 * rejects names that leave the root or reach the undo folder. It then calls EnsureRoot to strip
 * old Users write rules from the root, and EnsureUserWritable grants Users Modify on logs and
 * pending. Elevated runs go through EnsureAdminOnly, which checks each folder's owner and, on any
 * failure, locks fixing for the rest of the process. One lock guards all shared caches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using RegWin = Microsoft.Win32.Registry;
using RegKey = Microsoft.Win32.RegistryKey;
using RegValueKind = Microsoft.Win32.RegistryValueKind;

namespace PCSolver.Core
{
    /// <summary>앱 정보 (버전과 제품 이름의 한 곳).</summary>
    public static class AppInfo
    {
        public const string Name = "PC해결사";
        public const string InternalName = "PCSolver";
        /// <summary>
        /// Read once when the type loads; static fields start in textual order, so this must stay
        /// above Title or Title would be built from null.
        /// </summary>
        public static readonly string Version = ReadVersion();
        public static readonly string Title = Name + " v" + Version;

        public const int Unknown = -1;
        public const int MaxDisks = 16;

        private static string ReadVersion()
        {
            var v = typeof(AppInfo).Assembly.GetName().Version;
            // Build is clamped because a two-part assembly version reports -1 there, so version
            // 1.2 becomes "1.2.0".
            return v == null ? "0.0.0" : $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";
        }
    }

    /// <summary>프로그램 자료 폴더 (기록·되돌리기·대기 기록의 자리).</summary>
    public static class DataDir
    {
        /// <summary>
        /// A single lock for every cached field below, so reads from several threads see consistent
        /// values.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// Keys of normal-root folders already handled in this run; cleared when Root is reassigned
        /// so the new root is checked again.
        /// </summary>
        private static readonly HashSet<string> Done = new();
        /// <summary>
        /// Admin folder paths whose owner already passed the check; cleared when AdminRoot is
        /// reassigned.
        /// </summary>
        private static readonly HashSet<string> AdminVerified = new();
        private static string _root;
        private static string _adminRoot;
        /// <summary>
        /// Stays null until the first IsElevated read that has no override.
        /// </summary>
        private static bool? _elevatedCache;

        /// <summary>
        /// Only these two names may be opened for Users write, and Array.IndexOf compares them
        /// case-sensitively.
        /// </summary>
        private static readonly string[] UserWritable = { "logs", "pending" };
        /// <summary>
        /// Unlike UserWritable, these names are matched ignoring case.
        /// </summary>
        private static readonly string[] AdminSubs = { "logs", "pending", "undo", "error_reports" };

        public const string LockedMessage = "프로그램 자료 폴더가 안전하지 않아 고치기를 잠갔습니다. 프로그램을 다시 받아 실행해 주세요.";
        private static bool _fixingLocked;
        private static string _fixingLockedReason;

        internal static string DefaultRoot()
        { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PCSolver"); }

        internal static string DefaultAdminRoot()
        { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PCSolver"); }

        /// <summary>일반 사용자 권한으로 실행할 때 쓰는 자료 루트.</summary>
        public static string Root
        {
            // The default is computed lazily on first read.
            get { lock (Gate) return _root ?? (_root = DefaultRoot()); }
            internal set { lock (Gate) { _root = value; Done.Clear(); } }
        }

        /// <summary>관리자 권한으로 실행할 때 쓰는 자료 루트.</summary>
        public static string AdminRoot
        {
            get { lock (Gate) return _adminRoot ?? (_adminRoot = DefaultAdminRoot()); }
            internal set { lock (Gate) { _adminRoot = value; AdminVerified.Clear(); } }
        }

        /// <summary>
        /// When set, it wins over the token check and is never cached, so tests can switch modes
        /// freely.
        /// </summary>
        internal static bool? ElevatedOverride { get; set; }

        public static bool IsElevated
        {
            get
            {
                var ov = ElevatedOverride;
                if (ov.HasValue) return ov.Value;
                lock (Gate)
                {
                    if (_elevatedCache == null)
                    {
                        try
                        {
                            // A failure to read the token is cached as not elevated, so the check
                            // is not retried.
                            using (var id = WindowsIdentity.GetCurrent())
                                _elevatedCache = new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
                        }
                        catch (Exception) { _elevatedCache = false; }
                    }
                    return _elevatedCache.Value;
                }
            }
        }

        /// <summary>이 실행 파일이 쓰는 자료 폴더의 밑자리.</summary>
        public static string BaseDir => IsElevated ? AdminRoot : Root;

        /// <summary>
        /// Only joins paths; nothing is created or verified, unlike EnsureData.
        /// </summary>
        public static string Sub(string sub) => Path.Combine(BaseDir, sub);

        /// <summary>
        /// 자료 폴더를 더는 믿지 못할 때 고치기를 잠급니다 — 한 번 잠기면 이 실행이 끝날
        /// 때까지 풀리지 않습니다.
        /// </summary>
        public static bool FixingLocked { get { lock (Gate) return _fixingLocked; } }
        public static string FixingLockedReason { get { lock (Gate) return _fixingLockedReason; } }

        internal static void LockFixing(string reason)
        {
            lock (Gate)
            {
                // The first reason wins; later calls keep it, and a blank reason falls back to
                // LockedMessage.
                if (_fixingLocked) return;
                _fixingLocked = true;
                _fixingLockedReason = string.IsNullOrWhiteSpace(reason) ? LockedMessage : reason;
            }
        }

        internal static void ResetFixingLockForTests()
        {
            lock (Gate)
            {
                _fixingLocked = false;
                _fixingLockedReason = null;
            }
        }

        /// <summary>실행 권한에 맞는 자료 폴더를 받습니다.</summary>
        public static string EnsureData(string sub)
        {
            if (!IsElevated) return EnsureUserWritable(sub);
            return EnsureAdminOnly(sub);
        }

        /// <summary>이 실행 파일이 오류 보고를 쓸 자료 폴더의 밑 — 관리자 실행이면 error_reports 자리를 먼저 점검합니다.</summary>
        public static string PrepareErrorReportBase()
        {
            // Non-elevated runs get Root without creating anything. Elevated runs verify
            // error_reports first, which throws and locks fixing if the folder cannot be trusted.
            if (!IsElevated) return Root;
            EnsureAdminOnly("error_reports");
            return AdminRoot;
        }

        private static SecurityIdentifier AdminsSid()
        { return new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null); }

        private static SecurityIdentifier SystemSid()
        { return new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null); }

        private static SecurityIdentifier TrustedInstallerSid()
        { return new SecurityIdentifier("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"); }

        /// <summary>재분석 지점이 아닌 진짜 폴더이고 소유자가 Administrators·SYSTEM·TrustedInstaller 인지.</summary>
        internal static bool AdminDirTrusted(FileAttributes attr, SecurityIdentifier owner)
        {
            // For example, a junction carries ReparsePoint and fails here even when its owner is
            // Administrators.
            if ((attr & FileAttributes.Directory) == 0) return false;
            if ((attr & FileAttributes.ReparsePoint) != 0) return false;
            if (owner == null) return false;
            return owner.Equals(AdminsSid()) || owner.Equals(SystemSid()) || owner.Equals(TrustedInstallerSid());
        }

        /// <summary>관리자 실행에서 쓰는 폴더를 받고 폴더와 소유자를 확인합니다.</summary>
        public static string EnsureAdminOnly(string sub)
        {
            if (!IsElevated)
                throw new InvalidOperationException("이 폴더는 관리자 권한으로 실행했을 때만 쓸 수 있습니다.");
            // Null becomes an empty string, which is not in AdminSubs and so is rejected.
            if (!AdminSubs.Contains(sub ?? "", StringComparer.OrdinalIgnoreCase))
                throw new ArgumentException("자료 폴더 안의 이름이 아닙니다.", nameof(sub));
            // Checked before the cache, so a locked process refuses even folders it verified
            // earlier.
            if (FixingLocked) throw new IOException(LockedMessage);

            var root = AdminRoot;
            var path = Path.Combine(root, sub);
            // A path verified once skips the file system checks on later calls.
            lock (Gate) { if (AdminVerified.Contains(path)) return path; }

            try
            {
                // The root is checked before the child, so a redirected or foreign-owned root is
                // refused before anything is made under it.
                EnsureAdminDir(root);
                EnsureAdminDir(path);
            }
            catch (Exception ex)
            {
                // Any failure, including access denied while reading the owner, locks fixing for
                // the rest of the run.
                LockFixing(LockedMessage);
                throw new IOException(LockedMessage, ex);
            }
            lock (Gate) { AdminVerified.Add(path); }
            return path;
        }

        private static void EnsureAdminDir(string path)
        {
            FileAttributes attr;
            // Only a missing path is created; an existing path of any kind is kept and judged by
            // its attributes.
            try { attr = File.GetAttributes(path); }
            catch (FileNotFoundException) { attr = CreateAdminDir(path); }
            catch (DirectoryNotFoundException) { attr = CreateAdminDir(path); }
            SecurityIdentifier owner = null;
            // The owner is read only for a real directory; otherwise it stays null and
            // AdminDirTrusted rejects the path.
            if ((attr & FileAttributes.Directory) != 0 && (attr & FileAttributes.ReparsePoint) == 0)
                owner = new DirectoryInfo(path).GetAccessControl(AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            if (!AdminDirTrusted(attr, owner)) throw new IOException("진짜 폴더가 아니거나 소유자를 믿을 수 없음");
        }

        private static FileAttributes CreateAdminDir(string path)
        {
            Directory.CreateDirectory(path);
            // A security object holding only an owner is applied, so the new folder's owner is set
            // to Administrators.
            var sec = new DirectorySecurity();
            sec.SetOwner(AdminsSid());
            new DirectoryInfo(path).SetAccessControl(sec);
            // Attributes are reread so the caller judges a newly made folder the same way as an
            // existing one.
            return File.GetAttributes(path);
        }

        private static void RefuseIfElevated()
        {
            if (IsElevated) throw new InvalidOperationException("관리자 권한으로 뜬 쪽은 이 자료 폴더를 쓰지 않습니다.");
        }

        public static void EnsureRoot()
        {
            RefuseIfElevated();
            string warning = null;
            string info = null;
            lock (Gate)
            {
                // 점검 대화가 여러 쓰레드에서 이걸 묻습니다.
                var key = Root + "|";
                // A key with an empty sub marks the root itself. It is added before the work, so a
                // failed attempt is not retried in this run either.
                if (!Done.Add(key)) return;
                try
                {
                    Directory.CreateDirectory(Root);
                    var di = new DirectoryInfo(Root);
                    var sec = di.GetAccessControl(AccessControlSections.Access);
                    // 이전 판이 루트에 직접 준 Users Modify 규칙을 걷어냅니다.
                    if (RemoveOwnUsersRules(sec)) { di.SetAccessControl(sec); info = "이전 판이 루트 폴더에 준 일반 사용자 쓰기 권한을 걷어냈습니다"; }
                }
                catch (Exception ex) { warning = "자료 폴더 권한을 확인하지 못했습니다: " + ex.GetType().Name; }
            }
            // Logging happens after leaving the lock.
            if (warning != null) Log.Write("자료 폴더 권한", warning);
            else if (info != null) Log.Write("자료 폴더 권한", info);
        }

        /// <summary>일반 사용자가 쓰는 폴더를 받고 Users Modify 규칙이 없으면 줍니다.</summary>
        public static string EnsureUserWritable(string sub)
        {
            RefuseIfElevated();
            // Any other name, including a different case such as "Logs", is refused.
            if (Array.IndexOf(UserWritable, sub) < 0)
                throw new ArgumentException("일반 사용자 쓰기를 열 수 있는 폴더가 아닙니다.", nameof(sub));
            // Ensure runs the path checks and EnsureRoot before the folder is created.
            var path = Ensure(sub);
            string warning = null;
            lock (Gate)
            {
                // 점검 대화가 여러 쓰레드에서 이걸 묻습니다.
                var key = Root + "|" + sub;
                if (!Done.Add(key)) return path;
                try
                {
                    var di = new DirectoryInfo(path);
                    var sec = di.GetAccessControl(AccessControlSections.Access);
                    // A rule is added only when no matching one exists, inherited ones included,
                    // so repeated runs add no duplicates.
                    if (!HasUsersRule(sec))
                    {
                        sec.AddAccessRule(BuildUsersRule());
                        di.SetAccessControl(sec);
                    }
                }
                catch (Exception ex) { warning = "못 했습니다(점검만 하는 쪽은 이 폴더에 못 쓸 수 있음): " + ex.GetType().Name; }
            }
            if (warning != null) Log.Write("자료 폴더 권한 열기 (" + sub + ")", warning);
            return path;
        }

        internal static FileSystemAccessRule BuildUsersRule()
        {
            // Modify inherits to subfolders and files, so files written inside stay writable for
            // every member of Users.
            return new FileSystemAccessRule(UsersSid(), FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow);
        }

        internal static bool HasUsersRule(DirectorySecurity sec)
        {
            // Inherited rules count here too, unlike in RemoveOwnUsersRules.
            return Rules(sec).Any(IsOwnUsersRule);
        }

        /// <summary>상속되지 않은 Users Modify 규칙만 걷어냅니다.</summary>
        internal static bool RemoveOwnUsersRules(DirectorySecurity sec)
        {
            var changed = false;
            // Only explicit rules on this folder are removed; inherited rules come from the parent
            // and are left alone.
            foreach (var rule in Rules(sec).Where(x => !x.IsInherited && IsOwnUsersRule(x)).ToList())
            { sec.RemoveAccessRuleSpecific(rule); changed = true; }
            return changed;
        }

        private static IEnumerable<FileSystemAccessRule> Rules(DirectorySecurity sec)
        {
            return sec.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>();
        }

        private static bool IsOwnUsersRule(FileSystemAccessRule r)
        {
            // A rule matches when it allows Users, its rights include all of Modify and it
            // inherits to both folders and files. FullControl therefore matches too, while a rule
            // inherited only by files does not.
            return r.AccessControlType == AccessControlType.Allow
                && r.IdentityReference.Equals(UsersSid())
                && (r.FileSystemRights & FileSystemRights.Modify) == FileSystemRights.Modify
                && (r.InheritanceFlags & (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit))
                    == (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
        }

        private static SecurityIdentifier UsersSid()
        {
            return new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        }

        // "undo"는 관리자만 쓰는 폴더 — 일반 루트 밑에는 만들지 않습니다.
        // 마침표·공백·콜론을 붙인 우회도 같은 이름으로 봅니다.
        internal static bool IsUndoName(string sub)
        {
            if (sub == null) return false;
            // Only the first path segment counts. Example: "Undo:x\logs" gives head "Undo:x",
            // which is cut at the colon to "Undo" and matches.
            var head = sub.Trim().Split('\\', '/')[0];
            var colon = head.IndexOf(':');                  // 예비 데이터 줄기(undo:...) 도 같은 자리
            if (colon >= 0) head = head.Substring(0, colon);
            // Trailing dots and spaces are dropped, so "undo. " and "undo ." also match.
            head = head.TrimEnd('.', ' ');
            return string.Equals(head, "undo", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>자료 폴더 밑의 폴더를 받고 그 경로를 돌려줍니다.</summary>
        public static string Ensure(string sub)
        {
            // 루트 밖을 가리키는 이름은 여기서 막습니다.
            if (string.IsNullOrWhiteSpace(sub) || Path.IsPathRooted(sub)
                || sub.Contains("..") || sub.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                throw new ArgumentException("자료 폴더 안의 이름이 아닙니다.", nameof(sub));

            // 정규화한 경로로 비교 — 구분자 없는 접두어 비교는 이름이 이어지는 형제 폴더를 놓친다.
            string root, path, undo;
            try
            {
                // Full paths resolve relative parts, and trailing backslashes are dropped so the
                // comparisons below line up.
                root = Path.GetFullPath(Root).TrimEnd('\\');
                path = Path.GetFullPath(Path.Combine(Root, sub)).TrimEnd('\\');
                undo = Path.GetFullPath(Path.Combine(Root, "undo")).TrimEnd('\\');
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            { throw new ArgumentException("자료 폴더 안의 이름이 아닙니다.", nameof(sub)); }

            // The separator is required, so a sibling like "PCSolverX" is not taken as inside
            // "PCSolver". A sub of "." resolves to the root itself and fails too.
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("자료 폴더 안의 이름이 아닙니다.", nameof(sub));
            // IsUndoName catches variants of the raw name, and the path comparisons catch anything
            // that normalization turns into the undo folder or a path below it.
            if (IsUndoName(sub) || string.Equals(path, undo, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(undo + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("이 폴더는 관리자만 쓰는 폴더로만 만들 수 있습니다.", nameof(sub));

            // The root is created and checked before the child folder.
            EnsureRoot();
            var full = Path.Combine(Root, sub);
            try
            {
                Directory.CreateDirectory(full);
                return full;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // 저장하지 못했을 때 무슨 일이 생겼고 어떻게 해야 하는지를 함께 드립니다.
                throw new IOException("기록을 저장할 폴더를 만들지 못했습니다. 저장 공간이 가득 찼거나 "
                    + "이 PC 에서 폴더를 만들 권한이 없을 수 있습니다. 프로그램을 관리자 권한으로 다시 실행해 보세요.", ex);
            }
        }
    }

    /// <summary>고치기 본문이 쓰는 작은 도우미.</summary>
    internal static class FixHelp
    {
        public static FixResult Ok(string message) { return new FixResult { Ok = true, Message = message }; }
        public static FixResult Fail(string message) { return new FixResult { Ok = false, Message = message }; }
        /// <summary>
        /// A null finding, map, key or value all give an empty string, so callers only need to test
        /// for empty.
        /// </summary>
        public static string Get(Finding f, string key) { return (f != null && f.Data != null && f.Data.TryGetValue(key, out var v)) ? v ?? "" : ""; }
        public static string Get(UndoRecord r, string key) { return (r != null && r.Before != null && r.Before.TryGetValue(key, out var v)) ? v ?? "" : ""; }
        /// <summary>
        /// Only HKCU and HKLM are accepted, in any case.
        /// </summary>
        public static bool IsHive(string hive) { return string.Equals(hive, "HKCU", StringComparison.OrdinalIgnoreCase) || string.Equals(hive, "HKLM", StringComparison.OrdinalIgnoreCase); }
        public static bool IsHkcu(string hive) { return string.Equals(hive, "HKCU", StringComparison.OrdinalIgnoreCase); }

        /// <summary>두 키 경로가 같은 자리인지(앞뒤 역슬래시와 대소문자는 무시).</summary>
        public static bool SameKey(string a, string b) { return string.Equals((a ?? "").Trim('\\'), (b ?? "").Trim('\\'), StringComparison.OrdinalIgnoreCase); }

        public static bool SameFolder(string a, string b)
        {
            // Null or invalid paths make GetFullPath throw, which counts as different. Example:
            // "C:\A\" and "c:\a" compare equal.
            try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// A null list is treated as holding no names.
        /// </summary>
        public static bool Contains(IEnumerable<string> names, string name) { return names != null && names.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)); }

        public static bool SameBytes(byte[] a, byte[] b)
        {
            // A null on either side is false, even when both are null.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (var i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// expand selects the expandable string setter; wow is passed through unchanged.
        /// </summary>
        public static bool WriteString(ISystemOps ops, string hive, string key, string name, string value, bool wow, bool expand)
        { return expand ? ops.SetRegistryExpandString(hive, key, name, value, wow) : ops.SetRegistryString(hive, key, name, value, wow); }

        // 지금 사용자의 SID — 읽지 못하면 빈 글.
        public static string CurrentUserSid()
        {
            // An empty string stands for an unknown user.
            try { using (var id = WindowsIdentity.GetCurrent()) return id != null && id.User != null ? id.User.Value : ""; }
            catch (Exception) { return ""; }
        }
    }

    /// <summary>
    /// Resolves which account's SID a tamper check should use.
    /// </summary>
    internal static class TamperHelp
    {
        /// <summary>
        /// The SID of the account whose HKCU is touched: the given lookup, else the current user.
        /// A lookup that throws or gives null yields "", which every caller treats as unknown.
        /// </summary>
        public static string Sid(Func<string> currentSid)
        {
            // A null lookup falls back to FixHelp.CurrentUserSid, which already returns an empty
            // string when it fails.
            try { return (currentSid ?? FixHelp.CurrentUserSid)() ?? ""; }
            catch (Exception) { return ""; }
        }
    }
}
