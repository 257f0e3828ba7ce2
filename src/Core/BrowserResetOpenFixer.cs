using System;
using System.Text.RegularExpressions;

namespace PCSolver.Core
{
    /// <summary>
    /// 브라우저 설정 초기화 안내 — 그 브라우저(Data["browser"])의 「설정 초기화」 화면을 열어 준다.
    /// 초기화 단추는 고객이 직접 누른다. 바꾸는 것이 없어 되돌리기 기록이 없고, 다시 점검해도 그 줄은 남는다
    /// (FixRunner 의 StayVisibleKinds).
    /// </summary>
    public sealed class BrowserResetOpenFixer : IFixer
    {
        public string Kind { get { return "browser-reset-open"; } }

        /// <summary>브라우저가 이미 떠 있으면 곧 끝나고, 아니면 창이 열린 채 기다림만 멈춘다.</summary>
        public const int WaitMs = 5000;

        private const string AppPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\";

        /// <summary>브라우저 이름(BrowserStep 의 Display) → 실행 파일, 초기화 화면 주소.</summary>
        private static readonly string[][] Browsers =
        {
            new[] { "크롬", "chrome.exe", "chrome://settings/resetProfileSettings" },
            new[] { "엣지", "msedge.exe", "edge://settings/resetProfileSettings" },
            new[] { "웨일", "whale.exe", "whale://settings/resetProfileSettings" },
        };

        public FixResult Apply(Finding f, ISystemOps ops, out UndoRecord undo)
        {
            undo = null;
            string browser = FixHelp.Get(f, "browser").Trim();
            string[] b = Array.Find(Browsers, x => x[0] == browser);
            if (b == null)
                return FixHelp.Fail("어느 브라우저인지 알아볼 수 없습니다. 브라우저의 설정에서 「설정 초기화」 를 찾아 눌러 주세요.");

            string by = "브라우저 " + browser + " 을(를) 열고 주소창에 「" + b[2] + "」 를 넣어 초기화 화면을 열어 주세요.";
            string exe = FindExe(ops, b[1]);
            if (exe == null) return FixHelp.Fail("브라우저 " + browser + " 의 위치를 찾지 못했습니다. " + by);

            ProcResult pr = ops.RunProcess(exe, b[2], WaitMs);
            if (pr == null || !pr.Started) return FixHelp.Fail("브라우저를 열지 못했습니다. " + by);
            return new FixResult
            {
                Ok = true, NeedsAttention = true,
                Message = browser + " 의 설정 초기화 화면을 열었습니다. 화면에서 「설정 초기화」 를 눌러 마무리해 주세요."
            };
        }

        /// <summary>윈도우가 프로그램 이름으로 찾는 App Paths 의 기본값 — 그 이름의 파일을 가리키는 전체 경로만 받는다.</summary>
        private static string FindExe(ISystemOps ops, string name)
        {
            foreach (string hive in new[] { "HKLM", "HKCU" })
                foreach (bool wow in new[] { false, true })
                {
                    string path = (ops.GetRegistryString(hive, AppPaths + name, "", wow) ?? "").Trim().Trim('"');
                    if (DriveAbsolute.IsMatch(path) && path.EndsWith("\\" + name, StringComparison.OrdinalIgnoreCase))
                        return path;
                }
            return null;
        }

        private static readonly Regex DriveAbsolute = new Regex(@"^[A-Za-z]:\\[^""<>|*?]*$", RegexOptions.Compiled);

        public FixResult Undo(UndoRecord r, ISystemOps ops)
        {
            return FixHelp.Fail("화면을 열어 드리기만 해서 되돌릴 것이 없습니다.");
        }
    }
}
