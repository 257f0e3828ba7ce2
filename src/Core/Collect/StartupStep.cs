using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using PCSolver.Core.Parse;
using PCSolver.Core.Win;

namespace PCSolver.Core.Collect
{
    /// <summary>
    /// 시작 프로그램 — 레지스트리 Run · RunOnce(이 사용자, 모든 사용자, 모든 사용자의 32비트 보기)와
    /// 시작 폴더 두 곳. 사용자가 작업 관리자에서 꺼 둔 것(StartupApproved)도 함께 읽는다.
    /// 실행 파일이 있으면 서명과 게시자, 네트워크 경로인지를 붙인다.
    /// </summary>
    public sealed class StartupStep : ICollectStep
    {
        public string Name => "시작 프로그램";

        private sealed class Place
        {
            public string Location;
            public string Hive;
            public string Key;
            public bool Wow32;
            /// <summary>StartupApproved 아래 칸 이름. RunOnce 는 끔 표시가 없어 null.</summary>
            public string Approved;
        }

        public void Run(ScanContext ctx)
        {
            var ops = new WinOps();
            var places = new List<Place>
            {
                new Place { Location = "HKCU Run", Hive = "HKCU", Key = RunEntryOffFixer.RunKey, Approved = "Run" },
                new Place { Location = "HKCU RunOnce", Hive = "HKCU", Key = RunEntryOffFixer.RunOnceKey },
                new Place { Location = "HKLM Run", Hive = "HKLM", Key = RunEntryOffFixer.RunKey, Approved = "Run" },
                new Place { Location = "HKLM RunOnce", Hive = "HKLM", Key = RunEntryOffFixer.RunOnceKey },
            };
            // The 32-bit view exists only on 64-bit Windows, and only for HKLM (HKCU is shared).
            if (Environment.Is64BitOperatingSystem)
            {
                places.Add(new Place { Location = "HKLM Run (32비트)", Hive = "HKLM", Key = RunEntryOffFixer.RunKey, Wow32 = true, Approved = "Run32" });
                places.Add(new Place { Location = "HKLM RunOnce (32비트)", Hive = "HKLM", Key = RunEntryOffFixer.RunOnceKey, Wow32 = true });
            }

            var found = new List<StartupEntry>();
            foreach (var p in places)
            {
                ctx.Cancel.ThrowIfCancellationRequested();
                foreach (var name in ops.GetRegistryValueNames(p.Hive, p.Key, p.Wow32))
                {
                    var e = new StartupEntry
                    {
                        Location = p.Location, Hive = p.Hive, KeyPath = p.Key, Wow32 = p.Wow32, Name = name,
                        Command = ops.GetRegistryString(p.Hive, p.Key, name, p.Wow32),
                    };
                    // StartupApproved is read in the 64-bit view for both; Run32 is its own key.
                    if (p.Approved != null)
                        e.DisabledByUser = StartupApproved.IsDisabled(
                            ops.GetRegistryBytes(p.Hive, RunEntryOffFixer.ApprovedKey + p.Approved, name, false));
                    Describe(e, e.Command);
                    found.Add(e);
                }
            }

            var failed = new List<string>();
            foreach (var f in new[]
            {
                new { Folder = Environment.SpecialFolder.Startup, Hive = "HKCU", Location = "시작 폴더" },
                new { Folder = Environment.SpecialFolder.CommonStartup, Hive = "HKLM", Location = "모든 사용자 시작 폴더" },
            })
            {
                ctx.Cancel.ThrowIfCancellationRequested();
                string dir = Environment.GetFolderPath(f.Folder);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                string[] files;
                try { files = Directory.GetFiles(dir); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    failed.Add(f.Location);
                    Log.Write("점검 - " + Name, f.Location + "를 읽지 못함: " + ex.GetType().Name);
                    continue;
                }
                foreach (var file in files)
                {
                    string fileName = Path.GetFileName(file);
                    if (string.Equals(fileName, "desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    string command = string.Equals(Path.GetExtension(file), ".lnk", StringComparison.OrdinalIgnoreCase) ? ShortcutCommand(file) : null;
                    var e = new StartupEntry
                    {
                        Location = f.Location, Hive = f.Hive, Name = Path.GetFileNameWithoutExtension(file), FilePath = file,
                        // A shortcut whose target cannot be read stands for itself.
                        Command = command ?? file,
                        DisabledByUser = StartupApproved.IsDisabled(
                            ops.GetRegistryBytes(f.Hive, RunEntryOffFixer.ApprovedKey + "StartupFolder", fileName, false)),
                    };
                    Describe(e, e.Command);
                    found.Add(e);
                }
            }

            ctx.Adware.Startup.AddRange(found);
            ctx.Result.System.StartupCount = found.Count(e => !e.DisabledByUser);
            Log.Write("점검 - " + Name, "시작 항목 " + found.Count + "개 (꺼 둔 것 " + found.Count(e => e.DisabledByUser)
                + ", 실행 파일 없음 " + found.Count(e => !e.ExeExists) + ", 서명 없음 " + found.Count(e => e.ExeExists && !e.Signed)
                + ", 네트워크 경로 " + found.Count(e => e.OnNetworkPath) + ")");

            // 읽은 만큼은 남기고, 못 읽은 폴더가 있으면 단계는 실패로 둔다 — 목록이 잘렸다는 뜻이다.
            if (failed.Count > 0)
                throw new InvalidOperationException(string.Join(", ", failed) + "를 읽지 못함");
        }

        /// <summary>명령줄에서 실행 파일을 찾아 있는지 · 네트워크 경로인지 · 서명을 적는다.</summary>
        private static void Describe(StartupEntry e, string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return;
            try
            {
                string exe = CommandLine.Pick(CommandLine.Candidates(Environment.ExpandEnvironmentVariables(command)), File.Exists);
                if (string.IsNullOrEmpty(exe)) return;
                // A bare name such as "rundll32.exe" is found where Windows finds it: the system
                // folder.
                if (!Path.IsPathRooted(exe))
                {
                    string inSystem = Path.Combine(Environment.SystemDirectory, exe);
                    if (File.Exists(inSystem)) exe = inSystem;
                }
                e.ExePath = exe;
                e.ExeExists = File.Exists(exe);
                string root = NetworkPath.DriveRoot(exe);
                e.OnNetworkPath = NetworkPath.IsUnc(exe) || (root != null && new DriveInfo(root).DriveType == DriveType.Network);
                // A file on the network is not read for its signature: it can be slow, and the
                // judge does not use signature evidence for it.
                if (!e.ExeExists || e.OnNetworkPath) return;
                try
                {
                    var cert = X509Certificate.CreateFromSignedFile(exe);
                    e.Signed = true;
                    e.Publisher = CertSubject.CommonName(cert.Subject);
                }
                catch (Exception) { e.Signed = false; } // 서명을 읽지 못함 = 서명 없음 취급
                if (e.Signed) e.SignatureValid = WinTrust.IsSignatureValid(exe);
            }
            // Characters that are not allowed in a path leave the file facts unknown.
            catch (ArgumentException) { }
        }

        /// <summary>바로가기(.lnk)가 가리키는 프로그램과 인수 — "대상" 인수. 못 읽으면 null.</summary>
        private static string ShortcutCommand(string lnk)
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type == null) return null;
            object shell = null;
            try
            {
                shell = Activator.CreateInstance(type);
                dynamic link = ((dynamic)shell).CreateShortcut(lnk);
                string target = link.TargetPath;
                string args = link.Arguments;
                Marshal.FinalReleaseComObject(link);
                // Shortcuts installed by Windows Installer have no plain target.
                if (string.IsNullOrWhiteSpace(target)) return null;
                return "\"" + target + "\"" + (string.IsNullOrWhiteSpace(args) ? "" : " " + args.Trim());
            }
            catch (COMException) { return null; }
            finally { if (shell != null) Marshal.FinalReleaseComObject(shell); }
        }
    }
}
