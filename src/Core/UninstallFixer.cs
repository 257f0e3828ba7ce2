using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using PCSolver.Core.Parse;

namespace PCSolver.Core
{
    /// <summary>
    /// 지우기 프로그램 실행.
    ///
    /// 되돌릴 수 없지만 되돌릴 수 있게 만들 수도 없는 종류는
    /// Undo 에서 못 고친다고 분명히 답해야 한다
    /// (콘솔·Undo 가 "되돌리기 기록이 없다"로 넘어가지 않는 경로를 여는 것이 되므로)
    ///
    /// 윈도우 경로는 이름으로 답하지 않고 실제 폴더를 쓴다.
    /// 드라이브를 바꿨거나 이름을 바꾼 윈도우에서도 지우지 못하는 일이 없게 하려는 것이다.
    /// </summary>
    public sealed class UninstallFixer : IFixer
    {
        public string Kind { get { return "uninstall"; } }

        /// <summary>
        /// Five minutes, in milliseconds, for the uninstaller before the run counts as timed out.
        /// </summary>
        public const int TimeoutMs = 300000;

        public const string NoCommandMessage =
            "지우기 명령이 등록돼 있지 않아 이 프로그램은 지울 수 없습니다. "
            + "윈도우 설정의 앱 목록에서 지워 주세요";
        public const string TimeoutMessage =
            "지우기 프로그램이 끝나지 않았습니다. 고객 PC 화면에 지우기 창이 떠 있는지 보세요";
        public const string CannotRunMessage =
            "이 프로그램의 지우기 명령은 여기서 안전하게 돌릴 수 없습니다. "
            + "윈도우 설정의 앱 목록에서 지워 주세요";
        public const string LeftoverMessage =
            "지우기는 끝났습니다. 함께 열린 창은 그대로 두었습니다";
        public const string RestartNote = "PC 를 다시 시작해야 마무리됩니다";
        public const string RestartStartedMessage = "지운 뒤 PC 다시 시작이 시작됐을 수 있습니다";

        private readonly SystemFolders _folders;

        public UninstallFixer(SystemFolders folders = null)
        {
            _folders = folders ?? SystemFolders.FromWindows();
        }

        public FixResult Apply(Finding f, ISystemOps ops, out UndoRecord undo)
        {
            undo = null;
            string quiet = FixHelp.Get(f, "quiet").Trim();
            string plain = FixHelp.Get(f, "uninstall").Trim();

            // 조용히 지우기 명령이 있는 쪽을 먼저 쓴다.
            // 더블 클릭형으로 열면 고객 PC 에서 멈춘 창만 남기 쉽다
            List<string> candidates = new List<string>();
            if (quiet.Length > 0) candidates.Add(quiet);
            // The plain command is tried only when it differs from the quiet one, so the same
            // command is not prepared twice.
            if (plain.Length > 0 && !string.Equals(plain, quiet, StringComparison.Ordinal))
                candidates.Add(plain);
            if (candidates.Count == 0) return FixHelp.Fail(NoCommandMessage);

            // 지우기 명령이 실제로 있는 HKLM 항목만 손댄다.
            // 가상 계정 하이브를 대신 찾는 경로는 두지 않는다
            if (!string.Equals(FixHelp.Get(f, "hive"), "HKLM", StringComparison.OrdinalIgnoreCase))
                return FixHelp.Fail(CannotRunMessage);

            string exe = null, args = null;
            bool isMsi = false, prepared = false;
            foreach (string rawCmd in candidates)
            {
                // The first candidate that passes every path check is used; candidates that fail
                // are skipped without being run.
                if (Prepare(rawCmd, ops, out exe, out args, out isMsi))
                {
                    prepared = true;
                    break;
                }
            }
            if (!prepared) return FixHelp.Fail(CannotRunMessage);

            ProcResult pr = ops.RunProcess(exe, args, TimeoutMs);
            if (pr == null || !pr.Started)
                return FixHelp.Fail("지우기 프로그램을 실행하지 못했습니다. 이미 지워졌거나 파일이 없을 수 있습니다. "
                    + "윈도우 설정의 앱 목록에서 확인해 주세요");
            if (pr.TimedOut)
                return FixHelp.Fail(TimeoutMessage);
            // 1641 means a restart has started; the message says so and flags the result for
            // attention.
            if (pr.ExitCode == 1641)
                return new FixResult { Ok = true, NeedsAttention = true, Message = RestartStartedMessage };
            // For 0 or 3010, leftover processes are reported in the message but still count as
            // success.
            if ((pr.ExitCode == 0 || pr.ExitCode == 3010) && pr.LeftoverProcesses)
            {
                return FixHelp.Ok(pr.ExitCode == 3010
                    ? "지우기는 끝났습니다. 함께 열린 창은 그대로 두었습니다." + " " + RestartNote
                    : LeftoverMessage);
            }
            if (pr.ExitCode == 0) return FixHelp.Ok(Unconfirmed("프로그램을 지웠습니다.", pr));
            if (pr.ExitCode == 3010) return FixHelp.Ok(Unconfirmed("프로그램을 지웠습니다." + " " + RestartNote + ".", pr));
            // 1605 is treated as "already removed" only for msiexec runs; other programs fail with
            // that code.
            if (isMsi && pr.ExitCode == 1605) return FixHelp.Ok("이미 지워져 있습니다.");
            return FixHelp.Fail("지우기 프로그램이 지우지 못하고 끝났습니다. 윈도우 설정의 앱 목록에서 확인해 주세요");
        }

        /// <summary>끝났다고만 확인된 경우에는 그 사실을 함께 적는다.</summary>
        private static string Unconfirmed(string message, ProcResult pr)
        {
            return pr.CompletionUnconfirmed
                ? message + " 다만 완전히 끝났는지는 확인하지 못했습니다. 다시 살펴본 결과를 확인해 주세요."
                : message;
        }

        public FixResult Undo(UndoRecord r, ISystemOps ops)
        {
            // 되돌리기 기록이 남지 않는다. '되돌리기 기록이 없다'로 넘어가지 않게 분명히 답한다
            return FixHelp.Fail("지운 프로그램은 되돌릴 수 없습니다.");
        }

        // ---------------- 전개 ----------------
        private bool ExpandKnown(string cmd, out string expanded)
        {
            bool unknown = false;
            // Any %name% that SystemFolders does not know stays as written and makes the whole
            // command unusable. For example, %TEMP% fails the command.
            expanded = PercentName.Replace(cmd, m =>
            {
                string v = _folders.Resolve(m.Groups[1].Value);
                if (v == null)
                {
                    unknown = true;
                    return m.Value;
                }
                return v;
            });
            return !unknown;
        }

        private bool Prepare(string cmd, ISystemOps ops,
            out string exe, out string args, out bool isMsi)
        {
            exe = null;
            args = "";
            isMsi = false;

            string expanded;
            if (!ExpandKnown(cmd, out expanded)) return false;

            string executable, rest;
            // Only a drive-absolute file that exists under an allowed root may stand as the
            // program part, which limits how an unquoted path is split.
            Func<string, bool> isProgram = p => DriveAbsolute.IsMatch(p)
                && UnderAllowedRoot(p) && File.Exists(p);
            if (!CommandLine.Split(expanded, isProgram, out executable, out rest))
                return false;
            if (executable.IndexOf('"') >= 0 || executable.IndexOf('\0') >= 0)
                return false;

            string fileName;
            try { fileName = Path.GetFileName(executable); }
            catch (ArgumentException) { return false; }
            if (!string.Equals(Path.GetExtension(fileName), ".exe",
                    StringComparison.OrdinalIgnoreCase))
                return false;

            string full;
            // msiexec is never run from the given path; the system-directory copy is used, and
            // only /X with a product GUID is passed on. For example, "/I{…}" becomes "/X{…} /qn
            // /norestart".
            if (string.Equals(fileName, "msiexec.exe", StringComparison.OrdinalIgnoreCase))
            {
                Match m = MsiArgs.Match((rest ?? "").Trim());
                if (!m.Success) return false;
                // 프로그램 이름이 경로일 수 있다. 잘라 낸 이름으로 다시 찾지 않는다
                exe = Path.Combine(_folders.SystemDirectory, "msiexec.exe");
                args = "/X" + m.Groups[1].Value + " /qn /norestart";
                isMsi = true;
                return true;
            }

            if (!SafeProgramPath(executable, ops, out full)) return false;
            exe = full;
            args = rest ?? "";
            return true;
        }

        /// <summary>지우기 프로그램 자체의 경로 — 드라이브 LOCAL + 허용 루트 + 재분석 지점 없음.</summary>
        private bool SafeProgramPath(string raw, ISystemOps ops, out string full)
        {
            full = null;
            if (string.IsNullOrEmpty(raw) || raw.Length > 260 || !DriveAbsolute.IsMatch(raw)) return false;
            // A colon after the drive letter would name an alternate data stream, so it is
            // refused.
            if (raw.IndexOfAny(new[] { '/', '<', '>', '|', '"', '*', '?' }) >= 0
                || raw.IndexOf(':', 2) >= 0)
                return false;
            // . 과 .. 이 경로를 허용 루트 밖으로 데려가지 않도록 이름 단위로 막는다
            foreach (string name in raw.Substring(3).Split('\\'))
            {
                // Names with a trailing dot or space are refused because Windows trims them, so
                // the opened file would differ from the checked text.
                if (name.Length == 0 || name == "." || name == ".."
                    || name.EndsWith(".") || name.EndsWith(" "))
                    return false;
            }
            string resolved;
            try { resolved = Path.GetFullPath(raw); }
            catch (Exception) { return false; }
            // The root check runs again on the resolved path in case normalisation moved it.
            if (!UnderAllowedRoot(resolved)) return false;
            // 로컬 디스크 표시만으로 넘기지 않는다. 폴더 연결·마운트 지점·심볼릭 링크가 있으면 실행하지 않는다
            if (ops.HasReparsePoint(resolved)) return false;
            full = resolved;
            return true;
        }

        /// <summary>Program Files 두 개와 Windows\System32, Windows\SysWOW64 만.</summary>
        private bool UnderAllowedRoot(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string windows = Normalize(_folders.Windows);
            List<string> roots = new List<string>
            {
                Normalize(_folders.ProgramFiles),
                Normalize(_folders.ProgramFilesX86),
                Normalize(_folders.ProgramFiles64),
            };
            if (windows != null)
            {
                roots.Add(windows + @"\System32");
                roots.Add(windows + @"\SysWOW64");
            }
            foreach (string root in roots)
            {
                if (root == null) continue;
                // A path must lie strictly below a root; the root folder itself does not count.
                if (path.StartsWith(root + @"\", StringComparison.OrdinalIgnoreCase)
                    && path.Length > root.Length + 1) return true;
            }
            return false;
        }

        private static string Normalize(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return null;
            string t = folder.Trim();
            // 드라이브 기준 경로만 받는다
            if (!DriveAbsolute.IsMatch(t)) return null;
            // Trailing backslashes are dropped so that appending "\" when comparing gives exactly
            // one separator.
            try { return Path.GetFullPath(t).TrimEnd('\\'); }
            catch (Exception) { return null; }
        }

        private static readonly Regex MsiArgs = new Regex(
            @"^[/-][IiXx]\s*(\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\})\z",
            RegexOptions.Compiled);
        private static readonly Regex DriveAbsolute = new Regex(
            @"^[A-Za-z]:\\", RegexOptions.Compiled);
        private static readonly Regex PercentName = new Regex(
            @"%([A-Za-z0-9_()]+)%", RegexOptions.Compiled);
    }

    /// <summary>
    /// 윈도우 경로. 정해진 이름만 알고 모르면 전개하지 않는다.
    /// 알 수 없는 이름이 있으면 그 명령은 쓰지 않는다.
    /// </summary>
    public sealed class SystemFolders
    {
        public string ProgramFiles { get; set; }
        public string ProgramFilesX86 { get; set; }
        public string ProgramFiles64 { get; set; }
        public string Windows { get; set; }
        public string SystemDirectory { get; set; }

        /// <summary>
        /// ExpandString 판단을 대신해 정해진 이름만 푼다.
        /// 값을 넘겨 받는 경로는 두지 않는다 — 두 곳이 각자 풀면 이름이 더 늘 때 어긋난다.
        /// </summary>
        public string Resolve(string name)
        {
            switch ((name ?? "").ToLowerInvariant())
            {
                case "programfiles": return Nonempty(ProgramFiles);
                case "programfiles(x86)": return Nonempty(ProgramFilesX86);
                case "programw6432": return Nonempty(ProgramFiles64);
                case "systemroot":
                case "windir": return Nonempty(Windows);
                case "systemdrive":
                    // SYSTEMDRIVE comes from the root of the Windows folder. For example,
                    // "C:\Windows" gives "C:".
                    return string.IsNullOrWhiteSpace(Windows)
                        ? null
                        : Nonempty(Path.GetPathRoot(Windows));
                default: return null;
            }
        }

        private static string Nonempty(string s)
        {
            return string.IsNullOrWhiteSpace(s) ? null : s.TrimEnd('\\');
        }

        /// <summary>실제 윈도우 폴더를 본다. 폴더를 옮긴 PC 에서도 정상 경로로 선다.</summary>
        public static SystemFolders FromWindows()
        {
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            // 32비트 프로세스에서 보는 Program Files 는 64비트 항목이 아닐 수 있다
            string pf64 = pf;
            const string x86Suffix = " (x86)";
            // Only a 32-bit process on 64-bit Windows has this gap; the 64-bit folder is taken by
            // dropping " (x86)" from the x86 path.
            if (!Environment.Is64BitProcess && Environment.Is64BitOperatingSystem
                && !string.IsNullOrEmpty(pf86)
                && pf86.EndsWith(x86Suffix, StringComparison.OrdinalIgnoreCase))
                pf64 = pf86.Substring(0, pf86.Length - x86Suffix.Length);
            return new SystemFolders
            {
                ProgramFiles = pf,
                ProgramFilesX86 = pf86,
                ProgramFiles64 = pf64,
                Windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                SystemDirectory = Environment.SystemDirectory,
            };
        }
    }
}
