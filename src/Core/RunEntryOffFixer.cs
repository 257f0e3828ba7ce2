/*
 * Turns off a startup entry that a scan found, and can put it back. A finding with a "file" value
 * takes the startup-folder path. Any other finding takes the registry Run/RunOnce path. Run values
 * and startup-folder files stay in place and get a disabled marker in a StartupApproved subkey,
 * while RunOnce values are deleted. Each successful change yields an UndoRecord whose "kind"
 * ("approved" or "registry") picks the restore path in Undo, and Undo writes only if the current
 * value still matches what Apply left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using PCSolver.Core.Parse;

namespace PCSolver.Core
{
    /// <summary>
    /// 시작 프로그램 끄기. 지우지 않고 꺼진 표시만 남깁니다.
    /// 되돌릴 수 있는 것은 이 프로그램이 직접 손댄 것입니다.
    ///
    /// 작업 관리자 등이 '끔'으로 적은 뒤 PCSolver 를 닫으면,
    /// 같은 이름의 **값**은 남아도 **꺼진 표시는 사라질** 수 있다.
    /// 확인 화면의 목록은 아직 적혀 있던 시점의 값이라
    /// 그 사이 바뀐 종류의 값을 되돌리기로 덮어쓰지 않게
    /// 끄기는 정해진 종류만 손대고 되돌릴 때 종류와 값을 함께 확인한다.
    /// 다른 계정의 값을 끄면 되돌릴 때 잘못된 계정을 건드린다.
    /// </summary>
    public sealed class RunEntryOffFixer : IFixer
    {
        public string Kind { get { return "run-entry-off"; } }

        public const string RunKey =
            @"Software\Microsoft\Windows\CurrentVersion\Run";
        public const string RunOnceKey =
            @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
        /// <summary>
        /// Ends with a backslash so a subkey name is appended directly, e.g. ApprovedKey + "Run32"
        /// gives ...\StartupApproved\Run32.
        /// </summary>
        public const string ApprovedKey =
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
        /// <summary>
        /// Returned by SidProblem when an HKCU record's stamped SID and the current SID are not
        /// both present and equal.
        /// </summary>
        public const string SidMismatchMessage =
            "다른 계정으로 고친 기록이라 되돌릴 수 없습니다";

        /// <summary>
        /// Upper bound for an existing StartupApproved value read in ApplyApproved and for hex
        /// decoded in UndoApproved; anything longer is treated as unreadable and nothing is
        /// written.
        /// </summary>
        private const int MaxApprovedBytes = 64;

        /// <summary>
        /// Injected SID and clock sources; null constructor arguments fall back to
        /// FixHelp.CurrentUserSid and DateTime.UtcNow, so tests can pass fixed values.
        /// </summary>
        private readonly Func<string> _currentSid;
        private readonly Func<DateTime> _utcNow;

        public RunEntryOffFixer(Func<string> currentSid = null, Func<DateTime> utcNow = null)
        {
            _currentSid = currentSid ?? FixHelp.CurrentUserSid;
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        private string SafeSid()
        {
            // Callers treat an empty result as "account unknown": the apply paths fail and
            // SidProblem reports a mismatch.
            return TamperHelp.Sid(_currentSid);
        }

        public FixResult Apply(Finding f, ISystemOps ops, out UndoRecord undo)
        {
            undo = null;
            // A non-empty "file" goes to the startup-folder path, which itself checks the file
            // lies in a startup folder; otherwise the finding is read as a registry value.
            string file = FixHelp.Get(f, "file");
            if (file.Length > 0)
                return ApplyStartupFolder(file, ops, out undo);
            return ApplyRegistry(f, ops, out undo);
        }

        private static bool IsRunKey(string key)
        {
            // Only the Run and RunOnce paths are accepted, compared through FixHelp.SameKey rather
            // than by exact string.
            return FixHelp.SameKey(key, RunKey)
                || FixHelp.SameKey(key, RunOnceKey);
        }

        private FixResult ApplyRegistry(Finding f, ISystemOps ops, out UndoRecord undo)
        {
            undo = null;
            string hive = FixHelp.Get(f, "hive");
            string key = FixHelp.Get(f, "key");
            string name = FixHelp.Get(f, "name");
            // Only the exact string "true" selects the 32-bit view; a missing or other value means
            // the default view.
            bool wow = FixHelp.Get(f, "wow32") == "true";
            // 32비트 시작 항목은 64비트 Windows 에만 있어 HKCU 가 없다
            if (!FixHelp.IsHive(hive) || !IsRunKey(key)
                || name.Length == 0 || (wow && FixHelp.IsHkcu(hive)))
                return FixHelp.Fail("이 시작 항목의 위치를 알아볼 수 없어 끄지 않았습니다.");
            // A value already gone counts as success with no undo record, so applying the same
            // finding twice reports done instead of failing.
            if (!FixHelp.Contains(ops.GetRegistryValueNames(hive, key, wow), name))
                return FixHelp.Ok("이 시작 항목은 이미 목록에 없습니다.");

            // RunOnce values are deleted. Run values keep their data and get a marker under subkey
            // Run, or Run32 when read through the 32-bit view, e.g. an HKLM 32-bit entry goes to
            // ...\StartupApproved\Run32.
            if (FixHelp.SameKey(key, RunOnceKey))
                return ApplyDelete(hive, key, name, wow, ops, out undo);
            return ApplyApproved(hive, wow ? "Run32" : "Run", name, ops, out undo);
        }

        private FixResult ApplyStartupFolder(string file, ISystemOps ops,
            out UndoRecord undo)
        {
            undo = null;
            string hive;
            // The hive follows the folder (user Startup gives HKCU, CommonStartup gives HKLM), and
            // the StartupApproved value name is the bare file name.
            if (!StartupFolderHive(file, out hive))
                return FixHelp.Fail("시작 폴더 안의 파일이 아니어서 끄지 않았습니다.");
            return ApplyApproved(hive, "StartupFolder",
                Path.GetFileName(file), ops, out undo);
        }

        /// <summary>'껐음'은 지우지 않고 StartupApproved 에만 남깁니다.</summary>
        private FixResult ApplyApproved(string hive, string sub, string name,
            ISystemOps ops, out UndoRecord undo)
        {
            undo = null;
            // Stays empty for HKLM, so only HKCU records get a "sid" entry for SidProblem to
            // check.
            string sid = "";
            if (FixHelp.IsHkcu(hive))
            {
                sid = SafeSid();
                if (sid.Length == 0)
                    return FixHelp.Fail("지금 사용 중인 계정을 알아내지 못해 끄지 않았습니다.");
            }

            string key = ApprovedKey + sub;
            // StartupApproved is read and written with the 32-bit flag false even for Run32
            // entries; the subkey name, not the view, separates them.
            RegKind kind = ops.GetRegistryKind(hive, key, name, false);
            byte[] prev = null;
            // An existing Binary value is kept in prev for undo. Missing leaves prev null, so
            // hadPrev is "false". Any other kind is refused, so a value of another type is never
            // overwritten.
            if (kind == RegKind.Binary)
            {
                prev = ops.GetRegistryBytes(hive, key, name, false);
                if (prev == null || prev.Length > MaxApprovedBytes)
                    return FixHelp.Fail("이 항목의 시작 설정을 읽지 못해 끄지 않았습니다.");
                // Already disabled means no write and no undo record, so Undo can never re-enable
                // something this fixer did not turn off.
                if (StartupApproved.IsDisabled(prev))
                    return FixHelp.Ok("이 시작 항목은 이미 꺼져 있습니다.");
            }
            else if (kind != RegKind.Missing)
            {
                return FixHelp.Fail("이 항목의 시작 설정을 읽지 못해 끄지 않았습니다.");
            }

            byte[] written = StartupApproved.BuildDisabled(_utcNow());
            if (!ops.SetRegistryBytes(hive, key, name, written, false))
                return FixHelp.Fail("시작 항목을 끄지 못했습니다. 관리자 권한으로 실행했는지 확인해 주세요.");

            // Built only after the write succeeded; "written" keeps the exact bytes so
            // UndoApproved can tell whether anything changed the value since.
            undo = new UndoRecord
            {
                Before = new Dictionary<string, string>
                {
                    { "kind", "approved" }, { "hive", hive }, { "sub", sub },
                    { "name", name }, { "hadPrev", prev == null ? "false" : "true" },
                    { "prev", StartupApproved.ToHex(prev) },
                    { "written", StartupApproved.ToHex(written) },
                }
            };
            if (sid.Length > 0) undo.Before["sid"] = sid;
            // The read-back check comes after undo is set, so even on this failure the caller
            // holds a record that can remove the marker.
            if (!StartupApproved.IsDisabled(
                ops.GetRegistryBytes(hive, key, name, false)))
                return FixHelp.Fail("꺼짐 표시를 남겼지만 다시 읽어 보니 확인되지 않습니다. "
                    + "관리자 권한으로 실행했는지 확인해 주세요.");
            return FixHelp.Ok("시작 항목을 껐습니다. 다음에 PC 를 켤 때부터 저절로 시작되지 않습니다.");
        }

        /// <summary>RunOnce 는 '한 번만 시작'이라 '끔'으로 남길 수 없어 지웁니다.</summary>
        private FixResult ApplyDelete(string hive, string key, string name, bool wow,
            ISystemOps ops, out UndoRecord undo)
        {
            undo = null;
            string sid = "";
            if (FixHelp.IsHkcu(hive))
            {
                sid = SafeSid();
                if (sid.Length == 0)
                    return FixHelp.Fail("지금 사용 중인 계정을 알아내지 못해 끄지 않았습니다.");
            }

            // Kind and value are read through the same view the delete uses, so the record
            // describes the value actually removed.
            RegKind kind = ops.GetRegistryKind(hive, key, name, wow);
            // 되돌릴 기록에 남길 값은 성격을 알고 때어 냅니다
            string value = kind == RegKind.String || kind == RegKind.ExpandString
                ? ops.GetRegistryString(hive, key, name, wow)
                : null;
            // 돌려놓을 때 원래 성격으로 적기 위함이다. 성격을 읽지 못했다면 지우지 않는다
            if (value == null)
                return FixHelp.Fail("시작 항목의 값을 읽지 못해 끄지 않았습니다. "
                    + "관리자 권한으로 실행했는지 확인해 주세요.");
            // Deleting only after a String/ExpandString value was read guarantees the record can
            // recreate it; if the delete fails undo stays null.
            if (!ops.DeleteRegistryValue(hive, key, name, wow))
                return FixHelp.Fail("시작 항목을 끄지 못했습니다. 관리자 권한으로 실행했는지 확인해 주세요.");

            // valueKind lets UndoDelete recreate the value with the same registry type it had.
            undo = new UndoRecord
            {
                Before = new Dictionary<string, string>
                {
                    { "kind", "registry" }, { "hive", hive }, { "key", key },
                    { "name", name }, { "value", value },
                    // 되돌릴 때 풀 문자열이 안 되도록 원래 형식을 기억한다
                    { "valueKind", kind == RegKind.ExpandString
                        ? "ExpandString" : "String" },
                    { "wow32", wow ? "true" : "false" },
                }
            };
            if (sid.Length > 0) undo.Before["sid"] = sid;
            return FixHelp.Ok("시작 항목을 껐습니다. 다음에 PC 를 켤 때부터 저절로 시작되지 않습니다.");
        }

        public FixResult Undo(UndoRecord r, ISystemOps ops)
        {
            // Dispatches on the "kind" stamped by Apply; any other or missing kind fails without
            // touching the registry.
            string recordKind = FixHelp.Get(r, "kind");
            if (recordKind == "approved") return UndoApproved(r, ops);
            if (recordKind == "registry") return UndoDelete(r, ops);
            return FixHelp.Fail("이 기록을 되돌리는 방법을 알지 못합니다.");
        }

        private string SidProblem(string hive, UndoRecord r)
        {
            // HKLM records always pass. HKCU passes only when the stamped and current SIDs are
            // both non-empty and equal ignoring case, so an HKCU record without "sid" is refused.
            if (!FixHelp.IsHkcu(hive)) return null;
            string stamped = FixHelp.Get(r, "sid");
            string current = SafeSid();
            if (stamped.Length != 0 && current.Length != 0
                && string.Equals(stamped, current, StringComparison.OrdinalIgnoreCase))
                return null;
            return SidMismatchMessage;
        }

        private FixResult UndoApproved(UndoRecord r, ISystemOps ops)
        {
            string hive = FixHelp.Get(r, "hive");
            string sub = FixHelp.Get(r, "sub");
            string name = FixHelp.Get(r, "name");
            // 폴더 쪽 기록은 켜고 끎을 적는 곳과 런 쪽 기록의 32비트 항목이다
            // 되돌릴 때도 끄기와 똑같이 이 셋만 받는다
            bool allowedSub = sub == "Run" || sub == "StartupFolder"
                || (sub == "Run32" && !FixHelp.IsHkcu(hive));
            bool hadPrev = FixHelp.Get(r, "hadPrev") == "true";
            // A record claiming a previous value but yielding a null decode is rejected by the
            // check below.
            byte[] prev = hadPrev
                ? StartupApproved.FromHex(FixHelp.Get(r, "prev"), MaxApprovedBytes) : null;
            byte[] written = StartupApproved.FromHex(FixHelp.Get(r, "written"), MaxApprovedBytes);
            // The record must describe exactly what Apply writes: a disabled marker of
            // StartupApproved.ValueLength bytes, plus a known hive, subkey and name. This is
            // checked before any registry read.
            if (!FixHelp.IsHive(hive) || !allowedSub || name.Length == 0
                || (hadPrev && prev == null)
                || written == null || written.Length != StartupApproved.ValueLength
                || !StartupApproved.IsDisabled(written))
                return FixHelp.Fail("이 기록이 올바르지 않아 되돌리지 않았습니다.");

            string problem = SidProblem(hive, r);
            if (problem != null) return FixHelp.Fail(problem);

            string key = ApprovedKey + sub;
            // 지금 값이 끌 때 적었던 그 값이 아니면 그 사이 바뀐 것이다.
            // 성격도 같은지 봐서 값이 같아도 종류가 다르면 되돌리지 않는다
            RegKind current = ops.GetRegistryKind(hive, key, name, false);
            // Missing with no prev means already restored. Missing with a prev falls through and
            // writes prev back. A non-binary kind is refused. Binary bytes differing from
            // "written" mean someone changed it, e.g. re-enabled it elsewhere, so it is refused
            // too.
            if (current == RegKind.Missing)
            {
                if (!hadPrev)
                    return FixHelp.Ok("이미 원래대로 돌아와 있습니다.");
            }
            else if (current != RegKind.Binary)
            {
                return FixHelp.Fail("그 사이 다른 종류의 값이 들어 있거나 읽을 수 없어 덮어쓰지 않고 되돌리지 않았습니다.");
            }
            else if (!FixHelp.SameBytes(ops.GetRegistryBytes(hive, key, name, false), written))
            {
                return FixHelp.Fail("그 사이 작업 관리자 등 다른 곳에서 바뀐 항목이라 되돌리지 않았습니다.");
            }

            // With a previous value its old bytes go back; without one the marker is deleted, so
            // the entry returns to having no StartupApproved value.
            bool done = hadPrev
                ? ops.SetRegistryBytes(hive, key, name, prev, false)
                : ops.DeleteRegistryValue(hive, key, name, false);
            return done
                ? FixHelp.Ok("시작 항목을 원래대로 되돌렸습니다.")
                : FixHelp.Fail("시작 항목을 되돌리지 못했습니다. 관리자 권한으로 실행했는지 확인해 주세요.");
        }

        private FixResult UndoDelete(UndoRecord r, ISystemOps ops)
        {
            string hive = FixHelp.Get(r, "hive");
            string key = FixHelp.Get(r, "key");
            string name = FixHelp.Get(r, "name");
            string value = FixHelp.Get(r, "value");
            string valueKind = FixHelp.Get(r, "valueKind");
            bool wow = FixHelp.Get(r, "wow32") == "true";
            // Mirrors ApplyDelete's limits: RunOnce only, non-empty name and value, a known
            // valueKind, and no 32-bit view under HKCU.
            if (!FixHelp.IsHive(hive) || !FixHelp.SameKey(key, RunOnceKey)
                || name.Length == 0 || value.Length == 0
                || (valueKind != "String" && valueKind != "ExpandString")
                || (wow && FixHelp.IsHkcu(hive)))
                return FixHelp.Fail("이 기록이 올바르지 않아 되돌리지 않았습니다.");
            string problem = SidProblem(hive, r);
            if (problem != null) return FixHelp.Fail(problem);

            // 그 사이 같은 이름으로 다른 값이 생겼으면 덮어쓰지 않는다.
            if (FixHelp.Contains(ops.GetRegistryValueNames(hive, key, wow), name))
            {
                // An existing value with identical data (ordinal comparison) counts as already
                // restored; different data is never overwritten.
                if (!string.Equals(ops.GetRegistryString(hive, key, name, wow),
                        value, StringComparison.Ordinal))
                    return FixHelp.Fail("같은 이름의 시작 항목이 이미 있어 덮어쓰지 않았습니다.");
                return FixHelp.Ok("이미 시작 항목이 돌아와 있습니다.");
            }
            // The final argument selects ExpandString when the record says the value had that
            // type.
            return FixHelp.WriteString(ops, hive, key, name, value, wow,
                valueKind == "ExpandString")
                ? FixHelp.Ok("시작 항목을 되돌렸습니다.")
                : FixHelp.Fail("시작 항목을 되돌리지 못했습니다. 관리자 권한으로 실행했는지 확인해 주세요.");
        }

        /// <summary>Startup/CommonStartup 폴더 안의 파일인지. 그 자체로는 어떤 쓰기도 하지 않는다.</summary>
        private static bool StartupFolderHive(string file, out string hive)
        {
            hive = null;
            // Relative and UNC paths are refused up front; exceptions from path parsing below also
            // give false rather than propagating.
            if (string.IsNullOrWhiteSpace(file) || !Path.IsPathRooted(file)
                || NetworkPath.IsUnc(file)) return false;
            string dir;
            try
            {
                dir = Path.GetDirectoryName(Path.GetFullPath(file));
                if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(Path.GetFileName(file)))
                    return false;
            }
            catch (Exception) { return false; }
            // The file's directory is compared with the user folder first (HKCU), then the common
            // folder (HKLM); an empty folder path from Environment is skipped.
            string here = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            string all = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
            if (!string.IsNullOrEmpty(here) && FixHelp.SameFolder(dir, here)) { hive = "HKCU"; return true; }
            if (!string.IsNullOrEmpty(all) && FixHelp.SameFolder(dir, all)) { hive = "HKLM"; return true; }
            return false;
        }
    }
}
