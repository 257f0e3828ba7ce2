/*
 * Runs the program's own scan, judge, fix, undo, log, pending-store and upload code against an
 * in-memory fake PC (MemoryOps) and a fake server transport, and writes a pass/fail report. Run
 * points DataDir and Log at a fresh GUID-named temp folder and fixes elevation to "not admin". It
 * then calls RunAllChecks and restores every setting in finally, and only after that checks the
 * restore, deletes the temp folder and confirms the real data folders did not change. RunAllChecks
 * shares state between checks in order: the scanned result, the fix world with its undo store, the
 * paired session with its transport, and the upload folder and toSend result. Checks must
 * therefore keep their order (fix before undo, pair before upload). Each check returns null for a
 * pass or a failure text, and Checks turns thrown exceptions into failure lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PCSolver.Core.Parse;

namespace PCSolver.Core
{
    /// <summary>
    /// 자가 점검 — 외부 테스트 프레임워크 없이 exe 혼자 자기 기능을 시험한다.
    /// 화면이 하는 일을 실제 파일 기록·수리·되돌리기 길까지 그대로 지나가되, 바라보는 PC 는
    /// 메모리 속 가짜로 바꿔 끼운다. 시스템을 바꾸지 않고 임시 폴더만 쓰며 끝나면 지운다.
    /// 이 기계의 자료 폴더를 건드리지 않는다.
    /// </summary>
    public static class SelfTest
    {
        /// <summary>
        /// This prefix names the temp work folder and also guards its deletion: the cleanup check
        /// removes a folder only when its parent is the temp path and its name starts with this
        /// prefix.
        /// </summary>
        const string WorkPrefix = "pcsolver-selftest-";

        /// <summary>
        /// Fixed SID handed to Fixers.All as the current-user provider, so fixers that address
        /// per-user registry hives act on the fake world without reading the real account.
        /// </summary>
        const string FakeSid = "S-1-5-21-1111111111-2222222222-3333333333-1001";
        /// <summary>
        /// The default rules built in Run list only this name as dangerous, and World plants it in
        /// the HKCU Run key. It is therefore the one startup entry the adware judge is expected to
        /// flag with run-entry-off.
        /// </summary>
        const string BadStartup = "예시광고도우미";
        /// <summary>
        /// Planted beside BadStartup with an ordinary Program Files command; checks expect no
        /// finding for it, and the fix snapshots show it is left untouched.
        /// </summary>
        const string GoodStartup = "예시정상프로그램";
        /// <summary>
        /// World plants this task as enabled, and WorldStep gives every task a browser executable
        /// with a web-address argument, which is the pattern the task-off check expects to be
        /// judged dangerous.
        /// </summary>
        const string BadTask = @"\예시\광고창";
        /// <summary>
        /// Printer1 and PrinterCopy share Driver and both sit on DeadPort, which WorldStep never
        /// lists as present. The checks therefore expect Printer1 to move to LivePort and the copy
        /// to be deleted.
        /// </summary>
        const string Printer1 = "사무실 프린터";
        const string PrinterCopy = "사무실 프린터 (사본 1)";
        /// <summary>
        /// Only LivePort and Printer2CopyPort appear in PresentUsbPorts, so USB001 and USB003 are
        /// the ports treated as dead.
        /// </summary>
        const string DeadPort = "USB001";
        const string LivePort = "USB002";
        /// <summary>
        /// Second printer pair: the original is on a dead port while its copy holds a live one.
        /// This tests that the original takes over the copy's port, that the copy is deleted first,
        /// and that no power or cable advice appears.
        /// </summary>
        const string Printer2 = "경리 프린터";
        const string Printer2Copy = "경리 프린터 (1 복사)";
        const string Printer2DeadPort = "USB003";   // 원본 — 옮길 곳이 없어 「포트가 죽었습니다」
        const string Printer2CopyPort = "USB004";   // 사본이 쓰던 산 포트 — 원본이 여기로 오는 것이 맞는 흐름
        /// <summary>
        /// Every fake printer uses this same driver, which is what lets the judge pair an original
        /// with its numbered copy.
        /// </summary>
        const string Driver = "Generic / Text Only";
        /// <summary>
        /// Used both in the planted app-failure records and in checks that look for it in finding
        /// titles and in the masked path of the upload data.
        /// </summary>
        const string CrashExe = "예시프로그램.exe";

        /// <summary>
        /// Public entry with no rules, so the overload below builds the small default rule set.
        /// </summary>
        public static int Run(string outPath)
        {
            return Run(outPath, null);
        }

        /// <summary>마지막 자가 점검이 쓴 임시 폴더.</summary>
        internal static string LastWorkDir { get; private set; }

        /// <summary>
        /// Returns what Checks.Finish returns: the number of failed checks, or that number plus one
        /// when the report file cannot be written. The three checks after the finally block run
        /// even when setup failed, so restore and cleanup are always judged.
        /// </summary>
        internal static int Run(string outPath, AdwareRules rules)
        {
            var rep = new Checks();

            // Minimal rules when none are passed: one danger name matches only the planted
            // BadStartup entry, and the trusted lists are non-empty so the judge has something to
            // compare publishers and home hosts against.
            if (rules == null)
            {
                rules = new AdwareRules
                {
                    DangerNames = new List<string> { BadStartup },
                    TrustedPublishers = new List<string> { "Microsoft Corporation" },
                    TrustedHomeHosts = new List<string> { "naver.com" }
                };
            }

            // ── 실제 자료 폴더 두 곳의 현 상태 확인(점검이 끝난 뒤 바뀌지 않았는지 본다) ──
            string realRoot = DataDir.DefaultRoot();
            string realAdmin = DataDir.DefaultAdminRoot();
            // Peek texts are taken before any redirection, so the check after restore compares the
            // real folders' state (absent, or present with a file count) from before and after the
            // run.
            string peekRoot = Peek(realRoot);
            string peekAdmin = Peek(realAdmin);

            // The "N" format gives 32 hex digits with no hyphens, so every run gets a new folder.
            // LastWorkDir is set before creation, so it names the folder even when creation fails.
            string work = Path.Combine(Path.GetTempPath(), WorkPrefix + Guid.NewGuid().ToString("N"));
            LastWorkDir = work;
            // The old values are saved before the try so finally can put them back whatever
            // happens inside.
            string oldRoot = DataDir.Root;
            string oldAdmin = DataDir.AdminRoot;
            string oldLogDir = Log.Dir;
            // tempLogs is computed while DataDir.Root still holds its original value; finally uses
            // it to tell whether the saved log folder was the default one.
            string tempLogs = DataDir.Sub("logs");
            bool? oldElevated = DataDir.ElevatedOverride;
            try
            {
                // Creating the folder inside the try means a failure here becomes a reported
                // failure line rather than an exception out of Run.
                Directory.CreateDirectory(work);

                // 자료 폴더 전체를 임시 폴더로 돌린다 — 되돌리기 기록 폴더는 DataDir 에서 뽑는다.
                DataDir.Root = Path.Combine(work, "ProgramData", "PCSolver");
                DataDir.AdminRoot = Path.Combine(work, "ProgramFiles", "PCSolver");
                // With elevation forced to false, any code that checks DataDir's admin state sees
                // the non-admin case for the whole run.
                DataDir.ElevatedOverride = false;      // 시험 중에는 「관리자가 아님」 으로 고정 보기
                Log.Dir = Path.Combine(work, "logs");  // 기록 시험의 줄 수 · BOM 을 셀 곳(임시로 옮김)

                // Exceptions thrown inside a single check lambda are caught by Checks.Check. Only
                // exceptions from setup code between checks (World construction, runner.Run, file
                // writes) reach the catch below, and they stop every check that would have
                // followed.
                RunAllChecks(rep, work, rules);
            }
            catch (Exception ex)
            {
                // 만들지 못해 멈춘 단계가 「통과」 로 보이게 두지 않는다.
                rep.Fail("자가 점검을 끝까지 돌리지 못함", ex);
            }
            finally
            {
                // Restoration happens in finally so a thrown setup step cannot leave the program
                // pointed at the temp folder, which the next check would then delete.
                DataDir.Root = oldRoot;
                DataDir.AdminRoot = oldAdmin;
                DataDir.ElevatedOverride = oldElevated;
                // 로그 폴더는 exe 시작 때 두었던 값으로 되돌린다(기본 자리였으면 비워 둔다)
                Log.Dir = string.Equals(oldLogDir, tempLogs, StringComparison.OrdinalIgnoreCase)
                    ? null : oldLogDir;
            }

            // Runs after finally and compares every redirected setting with the values saved
            // before the try.
            rep.Check("자료 폴더 · 로그 폴더 위치를 원래대로 돌려놓았다", delegate
            {
                if (DataDir.Root != oldRoot || DataDir.AdminRoot != oldAdmin
                    || DataDir.ElevatedOverride != oldElevated || Log.Dir != oldLogDir)
                    return "위치가 그대로 임시 폴더를 가리킴";
                return null;
            });

            // Cleanup runs as a check so a failed delete is reported rather than thrown.
            rep.Check("자가 점검이 만든 임시 폴더를 지웠다", delegate
            {
                // 안전 확인 — 지우는 폴더가 임시 폴더 안의 그 이름표인지 먼저 본다
                string parent = Path.GetDirectoryName(work);
                // GetDirectoryName returns a path without a trailing separator while GetTempPath
                // ends with one, so the separator is trimmed before comparing (for example a temp
                // path ending in a backslash becomes the same path without it).
                string expectParent = Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar);
                if (!string.Equals(parent, expectParent, StringComparison.OrdinalIgnoreCase)
                    || !Path.GetFileName(work).StartsWith(WorkPrefix, StringComparison.Ordinal))
                    return "지울 폴더가 임시 폴더가 아님";
                // Recursive delete removes the undo, upload, log and error-report subfolders
                // created during the run. The existence test after it catches a delete that
                // returned without removing the folder.
                if (Directory.Exists(work))
                    Directory.Delete(work, true);
                if (Directory.Exists(work)) return "지우지 못함";
                return null;
            });

            // Passes only if both Peek texts match their earlier values, for example "없음" before
            // and "없음" after. A folder that appeared, vanished or changed its file count fails
            // with both before and after texts in the message.
            rep.Check("진짜 자료 폴더(C:\\Program Files\\PCSolver, C:\\ProgramData\\PCSolver)를 만들거나 고치지 않았다", delegate
            {
                // 있었다면 그대로, 없었다면 여전히 없어야 한다
                string curRoot = Peek(realRoot);
                string curAdmin = Peek(realAdmin);
                if (curRoot != peekRoot || curAdmin != peekAdmin)
                    return "점검만 쪽 " + peekRoot + " → " + curRoot
                        + ", 관리자 쪽 " + peekAdmin + " → " + curAdmin;
                return null;
            });

            // Writes all collected lines plus a summary and returns the failure count that becomes
            // Run's result.
            return rep.Finish(outPath);
        }

        /// <summary>가짜 PC 를 모으고 판정하는 시험, 이어서 고치기 · 되돌리기 · 기록 · 서버
        /// 올리기 시험을 차례로 돌린다.</summary>
        private static void RunAllChecks(Checks rep, string work, AdwareRules rules)
        {
            // Collects the fake PC once by calling world.Step directly, not through Scan.RunWith,
            // and then calls the three judges by hand. The adware, printer and health lists feed
            // the judgement checks that follow.
            var world = new World(rules);
            var ctx = new ScanContext();       // 가짜 PC 를 화면이 모아 들이는 것과 같은 수집
            world.Step.Run(ctx);
            var adware = AdwareJudge.Judge(ctx.Adware, rules);
            var printer = PrinterJudge.Judge(ctx.Printer);
            var health = HealthJudge.Judge(ctx.Health);

            // ── 판정: 심어 둔 문제가 시험 환경에서 보이는지 ──
            rep.Check("광고 판정: 광고 이름이 든 시작 항목 → 위험, 끄기(RunEntryOff)", delegate
            {
                // Expect returns null when the finding exists with the given severity and fix
                // kind, otherwise the first mismatch as text.
                return Expect(adware.FirstOrDefault(f => f.Id == World.StartupId),
                              Severity.Danger, "run-entry-off");
            });

            rep.Check("광고 판정: 브라우저로 웹 주소를 여는 예약 작업 → 위험, 작업 끄기(TaskOff)", delegate
            {
                return Expect(adware.FirstOrDefault(f => f.Id == "task:" + BadTask),
                              Severity.Danger, "task-off");
            });

            rep.Check("광고 판정: 멀쩡한 시작 항목은 걸리지 않는다", delegate
            {
                // Finding Ids end with ":" plus the entry name, so a suffix match on the good
                // entry's name detects any finding raised against it.
                if (adware.Any(f => f.Id.EndsWith(":" + GoodStartup, StringComparison.Ordinal)))
                    return "정상 항목이 광고로 나옴";
                return null;
            });

            rep.Check("프린터 판정: 포트가 옮겨 간 프린터 → 위험, 다시 연결(PrinterPort), 옮길 곳 USB002", delegate
            {
                // The "to" entry in the finding's Data is the target port. USB002 is expected
                // because it is present and unused, while Printer1 itself sits on dead USB001.
                var f = printer.FirstOrDefault(p => p.Id == "prn-port:" + Printer1);
                string e = Expect(f, Severity.Danger, "printer-port");
                if (e != null) return e;
                string to;
                if (!f.Data.TryGetValue("to", out to) || to != LivePort)
                    return "옮길 곳이 USB002 가 아님";
                return null;
            });

            rep.Check("프린터 판정: 같은 드라이버의 「(사본 1)」 → 주의, 사본 지우기(PrinterCopyDelete)", delegate
            {
                return Expect(printer.FirstOrDefault(f => f.Id == "prn-copy:" + PrinterCopy),
                              Severity.Caution, "printer-copy-delete");
            });

            // Both parts must hold: the original moves to the copy's live port and the copy gets
            // its own delete row. A row with no fix kind whose title mentions power and cable
            // would show the judge gave up on relocation.
            rep.Check("프린터 판정: 원본은 죽은 USB003, 사본은 산 USB004 → 원본 위험(사본의 포트로 옮기기) + 사본 지우기, 전원·케이블 확인은 없다", delegate
            {
                var f = printer.FirstOrDefault(p => p.Id == "prn-port:" + Printer2);
                string e = Expect(f, Severity.Danger, "printer-port");
                if (e != null) return e;
                string to;
                if (!f.Data.TryGetValue("to", out to) || to != Printer2CopyPort)
                    return "옮길 곳이 USB004 가 아님";
                if (printer.All(x => x.Id != "prn-copy:" + Printer2Copy))
                    return "사본 지우기 줄이 없음";
                if (printer.Any(x => x.FixKind == null && (x.Title ?? "").Contains("전원·케이블")))
                    return "전원·케이블 확인이 나옴";
                return null;
            });

            // WorldStep reports SpoolFiles (3) as stuck jobs on the first printer it lists, so a
            // "spool" finding with spool-clear is expected.
            rep.Check("프린터 판정: 멈춘 인쇄 문서 → 주의, 인쇄 대기 비우기(SpoolClear)", delegate
            {
                return Expect(printer.FirstOrDefault(f => f.Id == "spool"),
                              Severity.Caution, "spool-clear");
            });

            rep.Check("PC 상태 판정: 데이터 오류가 기록된 디스크 → 위험", delegate
            {
                // WorldStep's only disk reports MediaErrors = 2; any health:disk row must be
                // Danger.
                var f = health.FirstOrDefault(x => x.Id.StartsWith("health:disk:", StringComparison.Ordinal));
                if (f == null) return "디스크 줄이 없음";
                if (f.Severity != Severity.Danger) return "위험이 아님(" + f.Severity + ")";
                return null;
            });

            // Numbers from WorldStep: C: has 300 of 500 GB free (60%) and must stay Ok, while D:
            // has 50 of 1000 GB free (5%) and must be Caution.
            rep.Check("PC 상태 판정: 남은 공간 5% 인 드라이브 → 주의 (여유 있는 드라이브는 정상)", delegate
            {
                var free = health.Where(x => x.Id.StartsWith("health:free:", StringComparison.Ordinal)).ToList();
                if (free.Count == 0) return "남은 공간 줄이 없음";
                if (!free.Any(x => x.Severity == Severity.Caution && x.Id.EndsWith("D:", StringComparison.Ordinal)))
                    return "D: 가 주의로 나오지 않음";
                if (free.Any(x => x.Severity != Severity.Ok && x.Id.EndsWith("C:", StringComparison.Ordinal)))
                    return "여유 있는 C: 가 경보로 나옴";
                return null;
            });

            // WorldStep plants 0x1A on days 1, 3 and 5 and 0x124 on day 4. The latest 0x1A (day 5)
            // is newer than the 0x124 (day 4, hour 9), so 0x1A comes first. Ids use eight
            // lowercase hex digits, and the overall health:bugcheck row must count all four.
            rep.Check("오류 기록 판정: 블루스크린 두 종류(0x1A 세 번 · 0x124 한 번) → 종류별 주의 두 줄, 더 최근에 난 0x1A 가 앞, 고치기 없음 (기존 「블루스크린 N번」 줄은 그대로)", delegate
            {
                var kind = health.Where(x => x.Id.StartsWith("health:bsod:", StringComparison.Ordinal)).ToList();
                if (kind.Count != 2) return "종류별 줄이 " + kind.Count + "개";
                // Expect with a null fix kind checks that neither row offers a fix; the ?? keeps
                // the first mismatch found.
                string e = Expect(kind[0], Severity.Caution, null) ?? Expect(kind[1], Severity.Caution, null);
                if (e != null) return e;
                if (kind[0].Id != "health:bsod:0000001a" || kind[1].Id != "health:bsod:00000124")
                    return "순서가 틀림: " + kind[0].Id + ", " + kind[1].Id;
                if (!kind[0].Title.Contains("3번") || !kind[1].Title.Contains("1번"))
                    return "횟수가 제목에 안 맞음";
                if (!kind[0].Detail.Contains("MEMORY_MANAGEMENT"))
                    return "근거에 공식 이름이 없음";
                var whole = health.FirstOrDefault(f => f.Id == "health:bugcheck");
                if (whole == null || !whole.Title.Contains("4번")) return "기존 블루스크린 줄이 없거나 횟수가 다름";
                return null;
            });

            // Planted records are two crashes in clr.dll and one hang of the same exe, so the
            // expected title carries "3번" and the detail carries the module and "응답 없음 1번".
            rep.Check("오류 기록 판정: 같은 프로그램이 세 번 죽거나 멈춤 → 주의(app:crash:…), 제목에 프로그램 이름, 근거에 오류가 난 부품 파일", delegate
            {
                var f = health.FirstOrDefault(x => x.Id.StartsWith("app:crash:", StringComparison.Ordinal));
                string e = Expect(f, Severity.Caution, null);
                if (e != null) return e;
                if (!f.Title.Contains(CrashExe) || !f.Title.Contains("3번"))
                    return "제목이 맞지 않음: " + f.Title;
                if (!f.Detail.Contains("clr.dll") || !f.Detail.Contains("응답 없음 1번"))
                    return "근거가 맞지 않음: " + f.Detail;
                return null;
            });

            // Builds upload details straight from AppFailDetailBuilder and UploadBuilder, not from
            // the judge. The crash record has a full path under a customer folder and the hang
            // record has none.
            rep.Check("AI 자료: 멈춘 프로그램의 판 · 예외 코드 · 시각이 올리기 자료에 실리고, 경로의 폴더 이름(D:\\고객폴더)은 빠진다 · 최근 설치 단계가 단계 목록과 대응표에 있다", delegate
            {
                // 실제 수집에서 자료를 만드는 함수로 — 경로의 폴더 이름은 올리기 자료에서 가려진다
                var details = AppFailDetailBuilder.Build(new List<AppFailRecord>
                {
                    new AppFailRecord { AtUtc = CrashBase, Kind = AppFailKind.Crash, Exe = CrashExe,
                        AppVersion = "3.2", Module = "clr.dll", ExceptionCode = "0xc0000005",
                        Path = "D:\\고객폴더\\" + CrashExe },
                    new AppFailRecord { AtUtc = CrashBase.AddDays(1), Kind = AppFailKind.Hang, Exe = CrashExe,
                        AppVersion = "3.2" }
                }, delegate { return null; });
                // A minimal ScanResult carrying only the details is enough for FromScan to produce
                // the AppFailDetails list that would go to the server.
                var scan = UploadBuilder.FromScan(new ScanResult
                {
                    ScanId = "selftest", AtKst = Kst.Now(), AppFailDetails = details
                });
                if (scan.AppFailDetails == null || scan.AppFailDetails.Count != 1)
                    return "프로그램 자료가 없음";
                var item = scan.AppFailDetails[0];
                // The folder part of the path must be replaced by an ellipsis while the drive and
                // file name stay.
                if (item.Path != "D:\\…\\" + CrashExe)
                    return "경로가 가려지지 않음: " + item.Path;
                // The check expects two events, with the crash, the older record and the only one
                // with an exception code, at index 1.
                if (item.Events.Count != 2 || item.Events[1].ExceptionCode != "0xc0000005"
                    || item.Events[1].AppVersion != "3.2")
                    return "기록 칸이 맞지 않음";
                // When RealStepNames was never set (null) the step-list half is skipped and only
                // the coverage table is checked.
                if (!ScanCoverage.IsKnown("최근 설치 · 업데이트 기록"))
                    return "대응표에 최근 설치 단계가 없음";
                // 실제 수집에 붙는 단계와 대응표의 이름이 같아야 한다
                if (RealStepNames != null && !RealStepNames.Contains("최근 설치 · 업데이트 기록"))
                    return "실제 단계 목록에 최근 설치 단계가 없음";
                return null;
            });

            // Event 19 is planted with Fatal = false, and the row must be Caution with no fix and
            // a title saying the error was corrected.
            rep.Check("오류 기록 판정: 고쳐진 하드웨어 오류(번호 19) → 주의(health:whea:19), 「수정된 오류」", delegate
            {
                var f = health.FirstOrDefault(x => x.Id == "health:whea:19");
                string e = Expect(f, Severity.Caution, null);
                if (e != null) return e;
                if (!f.Title.Contains("수정된 오류")) return "제목이 맞지 않음: " + f.Title;
                return null;
            });

            // The planted power-loss record has BugcheckCode 0, meaning the shutdown had no bug
            // check attached; a Caution row without a fix is expected.
            rep.Check("오류 기록 판정: 블루스크린 없이 갑자기 꺼짐 → 주의(health:power-loss)", delegate
            {
                return Expect(health.FirstOrDefault(x => x.Id == "health:power-loss"),
                              Severity.Caution, null);
            });

            // ── 덤프 원인 드라이버 — 가짜 덤프를 만들지 않고 해부 결과 줄을 심어 본다.
            //   관리자 권한이 없는 길 · 덤프도 기록도 없는 길도 함께.
            rep.Check("덤프 원인 드라이버: 스위치가 켜져 있고, 실제로 돌릴 단계 목록에 「블루스크린 덤프 파일」 단계가 들어 있고 대응표에도 있다", delegate
            {
                // The step name must appear in the coverage table, and in the real step list when
                // that list is known.
                if (!ScanCoverage.IsKnown("블루스크린 덤프 파일"))
                    return "ScanCoverage 에 단계 이름이 없음";
                if (RealStepNames != null && !RealStepNames.Contains("블루스크린 덤프 파일"))
                    return "ScanSteps 목록에 덤프 단계가 없음: " + string.Join(", ", RealStepNames);
                return null;
            });

            // Runs a one-step scan whose only collector plants health data, with just the health
            // judge attached. Each of the three bug checks has a matching DumpCulprit with the
            // same code, timed one minute after the record (day d, hour 5, plus one minute).
            var dumpScan = Scan.RunWith(new ICollectStep[] { new PlantStep("덤프 심기", delegate(ScanContext c)
            {
                c.Health.BugCheckRecords = new List<BugCheckRecord>
                {
                    CrashBug(0x1A, 2, 5), CrashBug(0x124, 3, 5), CrashBug(0x50, 4, 5)
                };
                // The thirty-day count is set to the number of planted records (3) so it agrees
                // with the list.
                c.Health.BugChecks30d = 3;
                c.Health.DumpCulprits = new List<DumpCulprit>
                {
                    // 마이크로소프트가 아닌 드라이버로 짚힌 0x1A
                    new DumpCulprit
                    {
                        AtUtc = CrashBase.AddDays(2).AddHours(5).AddMinutes(1),
                        Code = 0x1A, Params = new ulong[4],
                        DriverFile = "예시장치.sys", Company = "예시 회사",
                        Version = "9.8.7.6", FileDate = "2024-03-04"
                    },
                    // 윈도우 자체 파일 — 드라이버도 파일 정보도 없는 불확실 줄
                    new DumpCulprit
                    {
                        AtUtc = CrashBase.AddDays(3).AddHours(5).AddMinutes(1),
                        Code = 0x124, Params = new ulong[4],
                        Uncertain = true, Note = "윈도우 자체 파일 ntoskrnl.exe 에서 남"
                    },
                    // 드라이버 파일은 있지만 파일 정보를 못 찾은 불확실 줄
                    new DumpCulprit
                    {
                        AtUtc = CrashBase.AddDays(4).AddHours(5).AddMinutes(1),
                        Code = 0x50, Params = new ulong[4],
                        DriverFile = "예시불확실.sys", Uncertain = true, Note = "파일 정보 없음"
                    }
                };
            }) }, null, CancellationToken.None, false, new Scan.JudgeStep[] { new Scan.JudgeStep(
                "PC 상태 판정", delegate(ScanContext c) { return HealthJudge.Judge(c.Health); }) });

            // 확실한 줄 — 드라이버 이름 · 회사 · 버전 · 날짜, 「원인으로 보이는 드라이버」
            rep.Check("덤프 원인 드라이버: 마이크로소프트가 아닌 드라이버가 짚힌 블루스크린 → 줄 근거에 「원인으로 보이는 드라이버」 와 드라이버 이름 · 회사 · 버전 · 날짜", delegate
            {
                // The confident culprit must be named with the wording for a likely cause,
                // together with the driver file, company, version and file date from the planted
                // DumpCulprit.
                var f = dumpScan.Findings.FirstOrDefault(x => x.Id == "health:bsod:0000001a");
                if (f == null) return "0x1A 줄이 없음";
                if (!f.Detail.Contains("원인으로 보이는 드라이버")
                    || !f.Detail.Contains("예시장치.sys") || !f.Detail.Contains("예시 회사")
                    || !f.Detail.Contains("9.8.7.6") || !f.Detail.Contains("2024-03-04"))
                    return "근거가 맞지 않음: " + f.Detail;
                return null;
            });

            // 불확실한 줄 — 두 갈래(드라이버 없음 · 「원인일 수 있는 드라이버」)
            rep.Check("덤프 원인 드라이버: 불확실한 것은 확실한 말로 쓰지 않는다 (「불확실」 · 「원인일 수 있는 드라이버」, 「원인으로 보이는」 은 없음)", delegate
            {
                // 0x124 has a culprit with no driver file and 0x50 has a driver file without file
                // details. Both are Uncertain, so neither may use the confident wording.
                var noDriver = dumpScan.Findings.FirstOrDefault(x => x.Id == "health:bsod:00000124");
                var loaded = dumpScan.Findings.FirstOrDefault(x => x.Id == "health:bsod:00000050");
                if (noDriver == null || loaded == null) return "불확실 줄이 없음";
                if (!noDriver.Detail.Contains("원인 드라이버 불확실"))
                    return "드라이버 없는 불확실이 그렇게 안 나옴: " + noDriver.Detail;
                if (!loaded.Detail.Contains("원인일 수 있는 드라이버: 예시불확실.sys"))
                    return "파일 정보 없는 불확실이 그렇게 안 나옴: " + loaded.Detail;
                if (noDriver.Detail.Contains("원인으로 보이는") || loaded.Detail.Contains("원인으로 보이는"))
                    return "불확실한데 확실한 말이 나옴";
                return null;
            });

            // 관리자 권한 없이 읽지 못한 길 — 블루스크린 줄 근거의 권한 글, 건강 입력은 「못 살핌」 아님
            var noAdminScan = Scan.RunWith(new ICollectStep[] { new PlantStep("덤프 심기(관리자 아님)", delegate(ScanContext c)
            {
                // Planted as if dumps could not be read without admin rights: one bug check record
                // and no culprit list.
                c.Health.BugCheckRecords = new List<BugCheckRecord> { CrashBug(0x1A, 2, 5) };
                c.Health.BugChecks30d = 1;
                c.Health.DumpsNeedAdmin = true;
            }) }, null, CancellationToken.None, false, new Scan.JudgeStep[] { new Scan.JudgeStep(
                "PC 상태 판정", delegate(ScanContext c) { return HealthJudge.Judge(c.Health); }) });
            // The bug check row must carry the admin-rights note, yet health must not be listed as
            // unread and no collector error may appear, because the event records themselves were
            // read.
            rep.Check("덤프 원인 드라이버: 관리자 권한이 없으면 「원인 드라이버: 관리자 권한이 없어 살피지 못함」 이 붙고 PC 상태 갈래는 「못 살핌」 으로 표시되지 않는다", delegate
            {
                var f = noAdminScan.Findings.FirstOrDefault(x => x.Id == "health:bsod:0000001a");
                if (f == null) return "0x1A 줄이 없음";
                if (!f.Detail.Contains("원인 드라이버: 관리자 권한이 없어 살피지 못함"))
                    return "근거에 권한 글이 없음: " + f.Detail;
                if (noAdminScan.UnreadCategories.Contains(Category.PcHealth))
                    return "PC 상태 갈래가 못 살핌으로 표시됨";
                if (noAdminScan.CollectorErrors.Count != 0)
                    return "살피지 못했다는 알림이 나옴: " + string.Join(", ", noAdminScan.CollectorErrors);
                return null;
            });

            // All lists are empty, meaning everything was read and nothing was found. No per-code
            // bug check row may appear, and the overall row, if present, must be Ok.
            rep.Check("덤프 원인 드라이버: 관리자로 읽었는데 덤프도 블루스크린 기록도 없으면(빈 목록) 블루스크린 줄이 하나도 안 나오고 건강 줄은 주의가 아니다", delegate
            {
                var none = HealthJudge.Judge(new HealthInputs
                {
                    BugCheckRecords = new List<BugCheckRecord>(), DumpCulprits = new List<DumpCulprit>(),
                    BugChecks30d = 0, AppFails = new List<AppFailRecord>(),
                    HardwareErrors = new List<HardwareErrorRecord>(), PowerLosses = new List<PowerLossRecord>()
                });
                var any = none.FirstOrDefault(f => f.Id.StartsWith("health:bsod:", StringComparison.Ordinal));
                if (any != null) return "덤프도 기록도 없는데 블루스크린 줄이 나옴: " + any.Id;
                var ok = none.FirstOrDefault(f => f.Id == "health:bugcheck");
                if (ok != null && ok.Severity != Severity.Ok)
                    return "블루스크린 없음 줄이 경보로 나옴: " + ok.Title;
                return null;
            });

            // A clean input across all three judges: an ordinary startup entry, a network printer
            // with no stuck jobs, a running spooler, a disk with no media errors, C: 60% free and
            // empty event lists. Any non-Ok row fails.
            rep.Check("판정: 아무 문제 없는 입력에는 위험도 주의도 나오지 않는다 (경보가 늘 울리는 고장도 잡는다)", delegate
            {
                var clean = new ScanContext();
                clean.Adware.Startup.Add(new StartupEntry
                {
                    Location = "HKCU Run", Hive = "HKCU", KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run",
                    Name = GoodStartup, Command = @"C:\Program Files\예시\ok.exe"
                });
                clean.Printer.Printers.Add(new PrinterInfo
                {
                    Name = "예시 네트워크 프린터", Driver = Driver, Port = "IP_192.168.0.5", StuckJobs = 0
                });
                clean.Printer.PresentUsbPorts = new List<string>();
                clean.Printer.SpoolerRunning = true;
                clean.Printer.UsbReconnects7d = 0;
                clean.Health.Disks.Add(new DiskHealthInfo
                {
                    Letters = "C:", Model = "예시 디스크", ReadOk = true, HasMedia = true, HasRealloc = true
                });
                clean.Health.Drives.Add(new DriveSpace
                {
                    Letter = "C:", TotalBytes = 500L << 30, FreeBytes = 300L << 30
                });
                clean.Health.BugChecks30d = 0;
                clean.Health.BugCheckRecords = new List<BugCheckRecord>();
                // 오류 기록 경로까지 빈 목록으로 넣는다 — 멀쩡한 PC 에 새 오류 줄이 경보로 붙으면
                // 이 시험이 잡아야 한다
                clean.Health.AppFails = new List<AppFailRecord>();
                clean.Health.HardwareErrors = new List<HardwareErrorRecord>();
                clean.Health.PowerLosses = new List<PowerLossRecord>();
                var findings = new List<Finding>();
                findings.AddRange(AdwareJudge.Judge(clean.Adware, rules));
                findings.AddRange(PrinterJudge.Judge(clean.Printer));
                findings.AddRange(HealthJudge.Judge(clean.Health));
                var bad = findings.FirstOrDefault(f => f.Severity != Severity.Ok);
                if (bad != null) return "멀쩡한 입력에서 경보: " + bad.Id;
                return null;
            });

            // Joins the results for two inputs, empty lists (read, nothing found) and a default
            // HealthInputs whose lists are null (not read). Neither may produce bug check, app
            // crash, hardware error or power-loss rows.
            rep.Check("오류 기록 판정: 오류 기록이 비어 있거나(읽었는데 없음) 못 읽었으면(null) 새 줄이 하나도 나오지 않는다", delegate
            {
                var none = HealthJudge.Judge(new HealthInputs
                {
                    BugCheckRecords = new List<BugCheckRecord>(),   // 읽었는데 하나도 없음
                    AppFails = new List<AppFailRecord>(),
                    HardwareErrors = new List<HardwareErrorRecord>(),
                    PowerLosses = new List<PowerLossRecord>()
                }).Concat(HealthJudge.Judge(new HealthInputs()))   // 못 읽음(null) — 「없음」 이 아니다
                .ToList();
                var bad = none.FirstOrDefault(f =>
                    f.Id.StartsWith("health:bsod:", StringComparison.Ordinal)
                    || f.Id.StartsWith("app:crash:", StringComparison.Ordinal)
                    || f.Id.StartsWith("health:whea:", StringComparison.Ordinal) || f.Id == "health:power-loss");
                if (bad != null) return "기록이 없는데 줄이 나옴: " + bad.Id;
                return null;
            });

            // ── 느림 판정 — 고정된 숫자를 주는 IPerfSource 가짜 소스로 잰 결과가
            //   CPU 진단 줄(perf:cpu)로 바뀌는지 본다. 실제 PC 의 CPU 를 재지 않는다 ──
            rep.Check("느림 판정: 1분 내내 CPU 90% 인 가짜 PC → 주의(perf:cpu) · 고치기 없음 · 가장 많이 쓴 프로그램 이름이 제목에 (CPU 10% 면 줄 없음)", delegate
            {
                // Samples a fixed source at 90% and another at 10% over the default duration and
                // interval, with no real CPU reading. The heaviest process is reported at 0.8 × 90
                // = 72%.
                var perf = PerfSampler.Run(new FixedPerfSource(90), PerfSampler.DefaultDuration,
                    PerfSampler.DefaultInterval, System.Threading.CancellationToken.None, null,
                    delegate { });
                var idle = PerfSampler.Run(new FixedPerfSource(10), PerfSampler.DefaultDuration,
                    PerfSampler.DefaultInterval, System.Threading.CancellationToken.None, null,
                    delegate { });
                // The default duration is expected to come out as 60 seconds.
                if (perf == null || perf.Seconds != 60) return "잰 시간이 60초가 아님";
                var perfResult = new ScanResult();
                // Attach adds the perf rows to an empty ScanResult, so perf:cpu is looked up in
                // its Findings.
                PerfJudge.Attach(perfResult, perf);
                var slow = perfResult.Findings.FirstOrDefault(f => f.Id == "perf:cpu");
                if (slow == null) return "perf:cpu 줄이 없음";
                string e = Expect(slow, Severity.Caution, null);
                if (e != null) return e;
                if (slow.Category != Category.PcHealth) return "갈래가 PC 상태가 아님";
                if (!(slow.Title ?? "").Contains(FixedPerfSource.HotName))
                    return "제목에 가장 많이 쓴 프로그램 이름이 없음";
                // Judging the 10% run must yield no rows at all.
                if (PerfJudge.Judge(idle).Count != 0)
                    return "CPU 10% 에서도 느림 줄이 나옴";
                return null;
            });

            // ── 인터넷 설정 변조 판정(TamperJudge) — 화면이 모아 들이는 것과 같은 가짜 PC
            //   (이 시험의 World 와 따로 — DNS·hosts·프록시·브라우저 정책)
            rep.Check("인터넷 설정 변조 판정: 모르는 DNS · hosts 가 포털을 다른 주소로 · 프록시 · 브라우저 홈 정책 → 주의 · 위험 · 주의 · 주의, 고치기 넷", delegate
            {
                // TamperWorld plants four problems: an unknown DNS server, a hosts line sending a
                // portal name elsewhere, an enabled proxy and a browser homepage policy. Each row
                // is checked in turn, and the count must be exactly four.
                var tamper = TamperWorld.Make();
                var list = TamperJudge.Judge(tamper.Inputs());
                string e = Expect(list.FirstOrDefault(f => f.Id == "dns:" + TamperWorld.Nic),
                                  Severity.Caution, "dns-reset");
                if (e == null) e = Expect(list.FirstOrDefault(f => f.Id == "hosts"), Severity.Danger, "hosts-clean");
                if (e == null) e = Expect(list.FirstOrDefault(f => f.Id == "proxy"), Severity.Caution, "proxy-off");
                if (e == null) e = Expect(list.FirstOrDefault(f => f.Id == "policy:크롬:HKLM"),
                                          Severity.Caution, "policy-remove");
                if (e == null)
                {
                    if (list.Count != 4) return "줄이 " + list.Count + "개 (기대 4)";
                    return null;
                }
                return e;
            });

            // A healthy setup: a static router-style DNS, hosts with only localhost lines, a
            // default ProxySetting and no policies. No row is allowed.
            rep.Check("인터넷 설정 변조: 멀쩡한 설정(공유기 DNS · 기본 hosts · 프록시 꺼짐 · 정책 없음)에는 아무 줄도 안 나온다", delegate
            {
                var list = TamperJudge.Judge(new TamperInputs
                {
                    Adapters = new List<AdapterDns>
                    {
                        new AdapterDns { Id = TamperWorld.Nic, Dhcp = false, StaticServers = new List<string> { "192.168.0.1" } }
                    },
                    Hosts = HostsFile.Encode("127.0.0.1 localhost\r\n::1 localhost\r\n"),
                    Proxy = new ProxySetting(),
                    Policies = new List<BrowserPolicy>()
                });
                if (list.Count != 0) return "줄이 나옴: " + list[0].Id;
                return null;
            });

            // Applies each judged fix to the same MemoryOps and keeps every undo record. A second
            // judgement must come back empty, and undoing in the order applied must bring the
            // Snapshot string back exactly.
            rep.Check("인터넷 설정 변조 고치기: 넷을 고치면 다시 판정에 아무것도 안 걸리고, 되돌리면 처음 모습 그대로 돌아온다", delegate
            {
                var tamper = TamperWorld.Make();
                string before = tamper.Snapshot();
                // Fixers are looked up by the finding's FixKind, so a judged kind without a
                // matching fixer makes the check fail with a key exception.
                var fixers = Fixers.Adware(delegate { return TamperWorld.Sid; });
                var undos = new List<KeyValuePair<IFixer, UndoRecord>>();
                foreach (var f in TamperJudge.Judge(tamper.Inputs()))
                {
                    UndoRecord undo;
                    var got = fixers[f.FixKind].Apply(f, tamper.Ops, out undo);
                    if (!got.Ok) return f.FixKind + " 고치기 실패: " + got.Message;
                    if (undo == null) return f.FixKind + " 되돌리기 기록이 없음";
                    undos.Add(new KeyValuePair<IFixer, UndoRecord>(fixers[f.FixKind], undo));
                }
                var after = TamperJudge.Judge(tamper.Inputs());
                if (after.Count > 0) return "고친 뒤에도 남음: " + after[0].Id;
                foreach (var pair in undos)
                {
                    var back = pair.Key.Undo(pair.Value, tamper.Ops);
                    if (!back.Ok) return pair.Key.Kind + " 되돌리기 실패: " + back.Message;
                }
                if (tamper.Snapshot() != before) return "되돌린 뒤 모습이 처음과 다름";
                return null;
            });

            // Two refusal paths: a manually configured adapter gets a row but no automatic DNS
            // fix, and a hosts file changed after judgement must not be rewritten.
            rep.Check("인터넷 설정 변조 실패 경로: IP 를 손으로 정한 랜카드는 DNS 고치기가 없고, 점검 뒤 바뀐 hosts 는 쓰지 않는다", delegate
            {
                // IP 를 손으로 정한 랜카드 — 「공유기 DNS 로 되돌린다」 가 맞지 않을 수 있으니
                // 자동 고치기 길을 내지 않는다
                var manual = TamperJudge.Judge(new TamperInputs
                {
                    Adapters = new List<AdapterDns>
                    {
                        new AdapterDns { Id = TamperWorld.Nic, Dhcp = false, StaticServers = new List<string> { "45.77.1.2" } }
                    }
                });
                // With only the adapter given, the first row is the DNS one, and its FixKind must
                // be null.
                var f = manual.FirstOrDefault();
                if (f == null || f.FixKind != null) return "손으로 정한 IP 랜카드에 DNS 고치기가 붙음";
                // 점검 뒤 hosts 파일이 또 바뀌었으면 고치기는 그 파일을 쓰지 않는다
                var tamper = TamperWorld.Make();
                // The hosts finding is judged first; the file is then replaced so the fixer sees
                // content different from what was judged.
                var hostsFinding = TamperJudge.Judge(tamper.Inputs()).First(x => x.FixKind == "hosts-clean");
                tamper.Ops.Hosts = HostsFile.Encode("1.1.1.1 changed.example\r\n");
                UndoRecord undo;
                var got = new HostsCleanFixer().Apply(hostsFinding, tamper.Ops, out undo);
                // The fixer must report failure, leave no undo record and leave the replacement
                // text byte-for-byte as written.
                if (got.Ok || undo != null || HostsFile.Decode(tamper.Ops.Hosts) != "1.1.1.1 changed.example\r\n")
                    return "바뀐 hosts 를 썼음";
                return null;
            });

            // 광고 목록 — 서버에서 받은 이름이 시작 항목 판정으로 합쳐지고(AdwareJudge, 끄기 길),
            // 후보 이름이 뽑히며(AdNameFor), 백신이 찾은 것(처리 안 됨)은 위험 줄로 간다
            rep.Check("광고 목록: 서버에서 받은 이름(예시광고툴)이 시작 항목을 위험으로 잡고 후보 이름을 싣는다 · 백신이 찾은 것(처리 안 됨)은 위험 줄", delegate
            {
                // Combines three sources: a startup entry whose name comes only from the server
                // list parsed from JSON, the embedded rules, and an active Defender threat. The
                // server name must cause a run-entry-off Danger row.
                var list = AdwareJudge.Judge(new AdwareInputs
                {
                    Startup = new List<StartupEntry>
                    {
                        new StartupEntry { Location = "HKCU Run", Hive = "HKCU", KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run",
                            Name = "예시광고툴", Command = @"C:\예시\a.exe", ExePath = @"C:\예시\a.exe", ExeExists = true }
                    },
                    ExtraDangerNames = AdNamesList.Parse("{\"names\":[\"예시광고툴\"]}"),
                    DefenderThreats = new List<DefenderThreat>
                    {
                        new DefenderThreat { ThreatId = "1", Name = "PUA:Win32/예시",
                            Files = new List<string> { @"C:\ProgramData\예시폴더\b.exe" },
                            DetectedUtc = DateTime.UtcNow, Active = true }
                    }
                }, AdwareRules.LoadEmbedded());
                var f = list.FirstOrDefault(x => x.FixKind == "run-entry-off");
                string e = Expect(f, Severity.Danger, "run-entry-off");
                if (e != null) return "서버 이름으로 안 잡힘: " + e;
                // AdNameFor must return the matched list name for the startup row, and the folder
                // name above the threat's file for the Defender row.
                if (UploadBuilder.AdNameFor(f) != "예시광고툴") return "후보 이름이 안 실림";
                var pua = list.FirstOrDefault(x => x.Id == "defender:threat:1");
                if (pua == null || pua.Severity != Severity.Danger) return "백신 기록 줄이 위험이 아님";
                if (UploadBuilder.AdNameFor(pua) != "예시폴더") return "백신 기록의 후보 이름이 폴더 이름이 아님";
                return null;
            });

            // 보안 프로그램 보호 — (1) 내장 표가 실제로 읽혔다, (2) 보안 프로그램은 광고 이름에
            // 걸려도 판정되지 않고 서버 목록에도 들어오지 않는다
            rep.Check("보안 프로그램 보호: exe 안의 표(security-modules.json)를 읽고, 광고 이름에 걸린 TouchEn 시작 항목 · 서버 목록의 Veraport 이름은 끄기 대상이 되지 않는다", delegate
            {
                // The embedded security-module table must have loaded and contain the lowercase
                // word used below.
                if (SecurityModules.Words == null || !SecurityModules.Words.Contains("touchen"))
                    return "표를 못 읽음";
                // The server name list must refuse a security-module name before it ever reaches
                // the judge.
                if (AdNamesList.IsAcceptable("Veraport20"))
                    return "서버 목록에 보안 프로그램 이름이 들어옴";
                // The rules deliberately make the module's entry name a danger match, so an empty
                // result shows the security-module protection overrides the danger list.
                var list = AdwareJudge.Judge(new AdwareInputs
                {
                    Startup = new List<StartupEntry>
                    {
                        new StartupEntry { Location = "HKCU Run", Hive = "HKCU", KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run",
                            Name = "TouchEn nxKey", Command = @"C:\예시\nxkey.exe",
                            ExePath = @"C:\예시\nxkey.exe", ExeExists = true }
                    }
                }, new AdwareRules { DangerNames = new List<string> { "nxKey" } });
                if (list.Count != 0) return "보안 프로그램이 판정됨 (" + list.Count + "줄)";
                return null;
            });

            rep.Check("백업 판정: 시스템 복원이 꺼진 가짜 PC → 주의(backup:status) · 고치기 없음, 관리자 권한이 없어 못 본 복원 지점은 주의가 아니라 「권한 필요」", delegate
            {
                // With restore off the first row must be Caution with no fix. With restore on but
                // unreadable without admin it must be Ok, with the detail saying rights are
                // needed.
                var off = BackupJudge.Judge(new BackupStatus { RestoreOn = false }, DateTime.UtcNow).FirstOrDefault();
                if (off == null || off.Severity != Severity.Caution || off.FixKind != null)
                    return "꺼짐이 주의가 아님";
                var need = BackupJudge.Judge(new BackupStatus { RestoreOn = true, RestoreNeedsAdmin = true },
                    DateTime.UtcNow).FirstOrDefault();
                if (need == null || need.Severity != Severity.Ok || !need.Detail.Contains("권한 필요"))
                    return "권한 없음이 「권한 필요」 로 안 보임";
                return null;
            });

            rep.Check("저장공간 판정: C: 여유 3GB 에 휴지통 5GB 인 가짜 PC → 주의(space:use) · 고치기 없음, 여유가 넉넉하면 정상", delegate
            {
                // 5368709120 bytes is exactly 5 GiB of cleanable recycle-bin data. C: with 3 of
                // 256 GiB free must give Caution with no fix, and with 100 GiB free it must give
                // Ok.
                var usage = new SpaceUse
                {
                    Items = new List<SpaceItem>
                    {
                        new SpaceItem { Kind = "휴지통", Bytes = 5368709120L, Cleanable = true }
                    }
                };
                var warn = SpaceJudge.Judge(usage, new List<DriveSpace>
                {
                    new DriveSpace { Letter = "C:", TotalBytes = 256L << 30, FreeBytes = 3L << 30 }
                }).FirstOrDefault();
                if (warn == null || warn.Severity != Severity.Caution || warn.FixKind != null)
                    return "여유가 적은데 주의가 아님";
                var fine = SpaceJudge.Judge(usage, new List<DriveSpace>
                {
                    new DriveSpace { Letter = "C:", TotalBytes = 256L << 30, FreeBytes = 100L << 30 }
                }).FirstOrDefault();
                if (fine == null || fine.Severity != Severity.Ok) return "여유가 넉넉한데 주의";
                return null;
            });

            rep.Check("외부 연결 판정: 사용자 앱 데이터 폴더의 서명 없는 프로그램이 바깥과 연결 → 주의(net:unsigned:…) · 고치기 없음, 서명 있는 프로그램은 정상 줄에만", delegate
            {
                // AppData 폴더 모양은 시험 기계의 실제 APPDATA 로 만든다
                string appdata = Environment.ExpandEnvironmentVariables("%APPDATA%");
                // Paths are built from this machine's real APPDATA so the judge's app-data test
                // matches them. The unsigned program must be Caution, the signed one must get no
                // row, and the result must be exactly the summary row plus one.
                var list = ConnectionJudge.Judge(new List<ConnectionInfo>
                {
                    new ConnectionInfo { ExeName = "예시연결.exe",
                        ExePath = Path.Combine(appdata, "예시\\예시연결.exe"), Connections = 3 },
                    new ConnectionInfo { ExeName = "멀쩡.exe",
                        ExePath = Path.Combine(appdata, "멀쩡\\멀쩡.exe"), Connections = 5,
                        Signed = true, SignatureValid = true }
                });
                var warn = list.FirstOrDefault(f => f.Id == "net:unsigned:예시연결.exe");
                if (warn == null || warn.Severity != Severity.Caution || warn.FixKind != null)
                    return "서명 없는 프로그램이 주의가 아님";
                if (list.Any(f => f.Id == "net:unsigned:멀쩡.exe")) return "서명 있는 프로그램이 주의";
                if (list.Count != 2 || list[0].Id != "net:connections") return "정상 줄이 없거나 줄 수가 다름 (" + list.Count + ")";
                return null;
            });

            rep.Check("내장 광고 규칙(adware.json)을 exe 안에서 읽는다 (믿는 게시자 · 정상 주소 목록이 비어 있지 않다)", delegate
            {
                // Only checks that the trusted publisher and home host lists loaded from the
                // embedded rules are non-empty.
                var builtIn = AdwareRules.LoadEmbedded();
                if (builtIn.TrustedPublishers.Count <= 0 || builtIn.TrustedHomeHosts.Count <= 0)
                    return "목록이 비어 있음";
                return null;
            });

            // ── 점검: 모으기 · 판정을 한 번에 돌려 심어 둔 문제가 모두 결과에 나와야 한다 ──
            var scanned = world.ScanNow();
            // scanned goes through Scan.RunWith with the world's judges, the same path the screen
            // uses. It is reused later as the baseline count, the pending-store sample, the upload
            // payload and the AI panel rows.
            rep.Check("점검: 가짜 PC 를 모으고 판정해 심어 둔 문제가 모두 결과에 나온다", delegate
            {
                var wanted = new[] {
                    World.StartupId, "task:" + BadTask, "prn-port:" + Printer1,
                    "prn-copy:" + PrinterCopy, "prn-port:" + Printer2, "prn-copy:" + Printer2Copy, "spool" };
                string missing = wanted.FirstOrDefault(id => scanned.Findings.All(f => f.Id != id));
                if (missing != null) return "결과에 없음: " + missing;
                if (scanned.CollectorErrors.Count != 0)
                    return "못 살핀 것이 있음: " + string.Join(", ", scanned.CollectorErrors);
                return null;
            });

            // A throwing step placed before the world step must produce exactly one collector
            // error, and the world step must still yield as many rows as scanned.
            rep.Check("점검: 모으기 단계 하나가 던져도 나머지는 돌고 「살피지 못했습니다」 로 알린다", delegate
            {
                var res = Scan.RunWith(new ICollectStep[] { new ThrowingStep(), world.Step },
                    null, System.Threading.CancellationToken.None, false, world.Judges);
                if (res.CollectorErrors.Count != 1
                    || !res.CollectorErrors[0].EndsWith("살피지 못했습니다", StringComparison.Ordinal))
                    return "알림이 " + res.CollectorErrors.Count + "개";
                if (res.Findings.Count != scanned.Findings.Count)
                    return "나머지 단계의 결과가 줄었음";
                return null;
            });

            // ── 고치기: 끄기 · 포트 옮기기 · 사본 지우기 · 인쇄 대기 비우기, 이어서 되돌리기 ──
            string undoDir = Path.Combine(work, "undo");
            // Fixes run against fxWorld, a second fake PC, so world and scanned keep their unfixed
            // state for later checks. The runner's rescan delegate scans fxWorld again to verify
            // each fix.
            Directory.CreateDirectory(undoDir);
            var fxWorld = new World(rules);          // 실제 수리·되돌리기를 돌려 볼 가짜 PC
            var store = new UndoStore(undoDir);
            var runner = new FixRunner(fxWorld.Ops, store, Fixers.All(delegate { return FakeSid; }),
                delegate { return fxWorld.ScanNow().Findings; });

            // Snapshot is taken before any fix so the undo check can compare the restored state
            // with it.
            string snapshotBefore = Snapshot(fxWorld.Ops);
            var current = fxWorld.ScanNow().Findings;
            var plan = FixPlan.Build(current);

            // Five fix kinds must appear. Port moves must be exactly two, both for originals,
            // never for copies about to be deleted. Run-entry-off must come before spool-clear,
            // and the second copy's delete must come before its original's port move, because the
            // original takes the port the copy held.
            rep.Check("고치기 계획: 끄기 · 프린터 · 인쇄 대기 비우기가 들어 있고, 지울 사본의 포트 옮기기는 빠지고, 사본 지우기는 그 포트 옮기기보다 앞이다", delegate
            {
                foreach (string kind in new[] { "run-entry-off", "task-off", "printer-port",
                                                "printer-copy-delete", "spool-clear" })
                    if (plan.All(p => p.Finding.FixKind != kind)) return "계획에 없음: " + kind;
                var ports = plan.Where(p => p.Finding.FixKind == "printer-port").ToList();
                if (ports.Count != 2
                    || ports.Any(p => p.Finding.Data["printer"] != Printer1 && p.Finding.Data["printer"] != Printer2))
                    return "포트 옮기기가 " + ports.Count + "건 (두 원본만이어야 함)";
                int runIdx = plan.FindIndex(p => p.Finding.FixKind == "run-entry-off");
                int spoolIdx = plan.FindIndex(p => p.Finding.FixKind == "spool-clear");
                if (runIdx >= spoolIdx) return "순서가 틀림(끄기 → … → 인쇄 대기 비우기)";
                int copyIdx = plan.FindIndex(p => p.Finding.FixKind == "printer-copy-delete"
                    && p.Finding.Data["printer"] == Printer2Copy);
                int portIdx = plan.FindIndex(p => p.Finding.FixKind == "printer-port"
                    && p.Finding.Data["printer"] == Printer2);
                if (copyIdx < 0 || portIdx < 0 || copyIdx >= portIdx) return "순서가 틀림(사본 지우기 → 포트 옮기기)";
                return null;
            });

            // The plan runs outside any check, so an exception here goes to Run's catch and ends
            // the remaining checks.
            var results = runner.Run(plan, null, CancellationToken.None, null);

            rep.Check("고치기: 시작 항목 끄기 · 예약 작업 끄기 · 프린터 포트 옮기기 · 사본 지우기 · 인쇄 대기 비우기가 모두 성공하고, 다시 점검해 사라진 것을 확인한다", delegate
            {
                // Results are matched with the plan by index, so the counts must be equal.
                if (results.Count != plan.Count) return "결과가 " + results.Count + "건 (계획 " + plan.Count + "건)";
                for (int j = 0; j < plan.Count; j++)
                {
                    string kind = plan[j].Finding.FixKind;
                    if (!results[j].Ok) return kind + " 실패: " + results[j].Message;
                    // defender-scan gets no verify or undo check: the adware judge always adds it
                    // to a plan that has adware findings.
                    if (kind == "defender-scan") continue; // 확인 안내에 붙는 일 — 되돌릴 것도 없다
                    if (!results[j].Verified)
                        return kind + " 이(가) 다시 점검에서 확인되지 않음: " + results[j].Message;
                    // Every step marked Reversible must have left an undo Id in its result.
                    if (plan[j].Reversible && results[j].UndoId == null)
                        return kind + " 되돌리기 기록이 없음";
                }
                return null;
            });

            // Reads MemoryOps directly. The startup entry must be disabled only through
            // StartupApproved while its Run value stays, the task must be off, both originals must
            // be on live ports, both copies must be gone, the spool count must be 0 and the
            // spooler running.
            rep.Check("고친 뒤 상태: 꺼짐 표시(StartupApproved) · 예약 작업 꺼짐 · 포트 USB002 · 사본 없음 · 원본이 사본 자리(USB004)로 · 대기 파일 0 · 인쇄 서비스 실행 중 (시작 항목 값 자체는 그대로)", delegate
            {
                var o = fxWorld.Ops;
                if (!StartupApproved.IsDisabled(o.RegistryBytes.GetOrNull(World.ApprovedKeyOf(BadStartup))))
                    return "꺼짐 표시가 없음";
                if (!o.Registry.ContainsKey(World.RunKeyOf(BadStartup))) return "시작 항목 값이 지워짐";
                if (o.Tasks[BadTask]) return "예약 작업이 아직 켜져 있음";
                if (o.Printers[Printer1].Port != LivePort) return "포트가 " + o.Printers[Printer1].Port;
                if (o.Printers.ContainsKey(PrinterCopy)) return "사본이 남음";
                if (o.Printers.ContainsKey(Printer2Copy)) return "산 포트를 쓰던 사본이 남음";
                if (o.Printers[Printer2].Port != Printer2CopyPort)
                    return "경리 원본의 포트가 " + o.Printers[Printer2].Port;
                if (o.SpoolFiles != 0) return "대기 파일 " + o.SpoolFiles + "개";
                if (!o.Services["Spooler"]) return "인쇄 서비스가 멈춘 채";
                return null;
            });

            // The rescan must lose every fixed Id, including a port row for the deleted copy. The
            // disk alert must remain, since WorldStep reports the same disk data on every scan and
            // nothing fixes it.
            rep.Check("고친 뒤 다시 점검: 고친 문제 줄은 사라지고 디스크 경보는 남는다", delegate
            {
                var again = fxWorld.ScanNow().Findings;
                var gone = new[] { World.StartupId, "task:" + BadTask, "prn-port:" + Printer1,
                                   "prn-port:" + PrinterCopy, "prn-copy:" + PrinterCopy,
                                   "prn-port:" + Printer2, "prn-copy:" + Printer2Copy, "spool" };
                string stillThere = gone.FirstOrDefault(id => again.Any(f => f.Id == id));
                if (stillThere != null) return "아직 남음: " + stillThere;
                if (!again.Any(f => f.Id.StartsWith("health:disk:", StringComparison.Ordinal))) return "디스크 경보가 사라짐";
                return null;
            });

            // Read once here and shared by the next two checks, which undo exactly these records.
            var records = store.List();

            rep.Check("되돌리기 기록: 되돌릴 수 있는 것(RunEntryOff · TaskOff · 프린터 포트 둘 · 사본 지우기 둘)만 파일로 남고 다시 읽힌다", delegate
            {
                // 인쇄 대기 비우기는 파일을 다시 지을 수 없어 되돌리기 기록이 남지 않는다
                var expectKinds = new[] { "printer-copy-delete", "printer-copy-delete",
                                          "printer-port", "printer-port", "run-entry-off", "task-off" };
                // Sorted with ordinal order; the expected array is already in that order (two copy
                // deletes, two port moves, run-entry-off, task-off). Spool-clear is absent because
                // it leaves no record.
                var kinds = records.Select(r => r.FixKind).OrderBy(k => k, StringComparer.Ordinal).ToArray();
                if (!kinds.SequenceEqual(expectKinds))
                    return "남은 기록: " + string.Join(", ", kinds);
                if (Directory.GetFiles(undoDir, "*.json").Length != 6) return "파일이 6개가 아님";
                return null;
            });

            // Undoes all six records. The StartupApproved value must equal PrevApproved byte for
            // byte, and the whole Snapshot must match the state before the fixes.
            rep.Check("되돌리기: 여섯 기록을 모두 되돌리면 가짜 PC 가 처음 모습으로 돌아온다 (이전 StartupApproved 값을 한 바이트도 안 바꿔 되쓴다)", delegate
            {
                foreach (var rec in records)
                {
                    var back = runner.Undo(rec);
                    if (!back.Ok) return rec.FixKind + " 되돌리기 실패: " + back.Message;
                }
                byte[] v = fxWorld.Ops.RegistryBytes.GetOrNull(World.ApprovedKeyOf(BadStartup));
                if (v == null || !v.SequenceEqual(PrevApproved))
                    return "StartupApproved 이전 값이 그대로 돌아오지 않음";
                if (Snapshot(fxWorld.Ops) != snapshotBefore) return "처음 모습과 다름";
                return null;
            });

            // Lists the store again so the Undone flags written by the undo calls are seen; a
            // second undo of any record must fail.
            rep.Check("되돌린 기록은 「되돌림」 으로 표시되고 한 번 더 되돌릴 수 없다", delegate
            {
                var recs = store.List();
                if (recs.Count != 6 || recs.Any(r => !r.Undone)) return "표시가 안 된 기록이 있음";
                if (runner.Undo(recs[0]).Ok) return "이미 되돌린 기록이 또 되돌려짐";
                return null;
            });

            // After undo the planted problems must be found again, showing the undo changed the
            // state the scan reads.
            rep.Check("되돌린 뒤 다시 점검하면 처음 문제(시작 항목 · 예약 작업 · 사본)가 다시 나온다", delegate
            {
                var again = fxWorld.ScanNow().Findings;
                var needed = new[] { World.StartupId, "task:" + BadTask, "prn-port:" + Printer1,
                                     "prn-copy:" + PrinterCopy, "prn-port:" + Printer2, "prn-copy:" + Printer2Copy };
                string missing = needed.FirstOrDefault(id => again.All(f => f.Id != id));
                if (missing != null) return "다시 안 나옴: " + missing;
                return null;
            });

            // ── 실패 경로: 쓰기를 막으면 실패로 보여야 하고, 쓰다 만 되돌리기 기록은 남지 않는다 ──
            rep.Check("실패 경로: 꺼짐 표시를 못 쓰면 실패로 알리고 되돌리기 기록을 남기지 않는다", delegate
            {
                // A fresh world whose SetRegistryBytes is made to fail, with its own undo folder
                // so the main store's six records are not mixed in. The plan holds only the
                // run-entry-off row.
                var bad = new World(rules);
                bad.Ops.Fail("SetRegistryBytes");
                string failUndoDir = Path.Combine(work, "undo-fail");
                Directory.CreateDirectory(failUndoDir);
                var strict = new FixRunner(bad.Ops, new UndoStore(failUndoDir),
                    Fixers.All(delegate { return FakeSid; }),
                    delegate { return bad.ScanNow().Findings; });
                var p = FixPlan.Build(
                    bad.ScanNow().Findings.Where(f => f.FixKind == "run-entry-off").ToList());
                var got = strict.Run(p, null, CancellationToken.None, null);
                // The single result must be a failure, the approval bytes must not read as
                // disabled, and a new store over that folder must list no records.
                if (got.Count != 1 || got[0].Ok) return "실패를 성공으로 알림";
                // 실제로 꺼짐 표시는 바뀌지 않았어야 하고
                if (StartupApproved.IsDisabled(
                        bad.Ops.RegistryBytes.GetOrNull(World.ApprovedKeyOf(BadStartup))))
                    return "실패했는데 꺼짐 표시가 남음";
                // 되돌리기 기록은 남지 않아야 한다
                if (new UndoStore(failUndoDir).List().Count != 0) return "실패한 일의 되돌리기 기록이 남음";
                return null;
            });

            // With spool file deletion made to fail, the fix must report failure yet leave the
            // Spooler service running.
            rep.Check("실패 경로: 인쇄 대기 파일을 못 지워도 인쇄 서비스는 다시 켜 둔다", delegate
            {
                var bad = new World(rules);
                bad.Ops.Fail("DeleteSpoolFiles");
                string spoolFailUndoDir = Path.Combine(work, "undo-fail2");
                Directory.CreateDirectory(spoolFailUndoDir);
                var strict = new FixRunner(bad.Ops, new UndoStore(spoolFailUndoDir),
                    Fixers.All(delegate { return FakeSid; }),
                    delegate { return bad.ScanNow().Findings; });
                var p = FixPlan.Build(
                    bad.ScanNow().Findings.Where(f => f.FixKind == "spool-clear").ToList());
                var got = strict.Run(p, null, CancellationToken.None, null);
                if (got.Count != 1 || got[0].Ok) return "실패를 성공으로 알림";
                if (!bad.Ops.Services["Spooler"]) return "인쇄 서비스가 멈춘 채로 끝남";
                return null;
            });

            rep.Check("지우기: 윈도우 설치 관리자로 지울 때 PC 를 다시 시작시키지 않는다(/norestart), 다시 시작 필요(3010)만 성공, 1641 은 「확인 필요」", delegate
            {
                // The process handler records the arguments and returns whatever code holds at
                // call time. Because the delegate captures code, setting it to 1641 later changes
                // the second answer.
                string passed = null;
                int code = 3010;
                var api = new MemoryOps { ProcHandler = delegate(string file, string a)
                {
                    passed = a;
                    return new ProcResult { Started = true, ExitCode = code };
                } };
                var f = new Finding { Id = "prog:x", FixKind = "uninstall",
                    Category = Category.Adware, Title = "예시" };
                f.Data["hive"] = "HKLM";
                f.Data["uninstall"] =
                    "MsiExec.exe /X{12345678-ABCD-1234-ABCD-1234567890AB}";
                UndoRecord undo;
                // With exit code 3010 the uninstall must pass arguments ending in " /qn
                // /norestart" and report success with a restart notice.
                var rebootRequired = new UninstallFixer(null).Apply(f, api, out undo);
                if (passed == null || !passed.EndsWith(" /qn /norestart", StringComparison.Ordinal))
                    return "인수에 /norestart 가 없음: " + passed;
                if (!rebootRequired.Ok || rebootRequired.Message.IndexOf("다시 시작해야 마무리됩니다", StringComparison.Ordinal) < 0)
                    return "3010 이 성공 + 다시 시작 안내가 아님";
                code = 1641;
                // With exit code 1641 the result must need attention and must not count as fixed
                // on screen.
                var rebootInitiated = new UninstallFixer(null).Apply(f, api, out undo);
                if (!rebootInitiated.NeedsAttention || ScreenState.IsFixed(rebootInitiated)) return "1641 을 「고침」 으로 말함 (확인 필요여야 함)";
                return null;
            });

            rep.Check("백신 검사: 종료 코드 2 는 실패도 「고침」 도 아닌 「확인 필요」 로 보인다", delegate
            {
                // Every process call returns exit code 2; the scan fixer's result must be Ok but
                // needing attention, and ScreenState must show it as needing a check, not as
                // fixed.
                var api = new MemoryOps { ProcHandler = delegate { return new ProcResult { Started = true, ExitCode = 2 }; } };
                var f = new Finding { Id = "adware:defender", FixKind = "defender-scan",
                    Category = Category.Adware, Title = "예시" };
                UndoRecord undo;
                var got = new DefenderScanFixer(null).Apply(f, api, out undo);
                if (!got.Ok || !got.NeedsAttention) return "확인 필요가 아님";
                if (ScreenState.IsFixed(got)) return "고침으로 보임";
                if (!ScreenState.ResultText(got).StartsWith("확인 필요", StringComparison.Ordinal))
                    return "상태 글이 확인 필요가 아님"; // ScreenState — 화면이 보여 주는 글 기준
                return null;
            });

            rep.Check("고친 뒤 확인: 다시 점검이 못 살핀 갈래의 고친 줄은 「확인됨」 이라 하지 않는다", delegate
            {
                // 인쇄 갈래를 못 살핀 것으로 건다 → 「인쇄 대기 비우기」 줄이 그 갈래에서 나왔으니
                // 「다시 확인해 보니 문제가 없어졌습니다」 로 서면 안 된다
                var bad = new World(rules);
                // The runner's rescan delegate marks the Printer category unread. A spool-clear
                // fix from that category must still succeed, but must not be Verified and must say
                // it could not be checked again.
                string unreadUndoDir = Path.Combine(work, "undo-unread");
                Directory.CreateDirectory(unreadUndoDir);
                var unreadRunner = new FixRunner(bad.Ops, new UndoStore(unreadUndoDir),
                    Fixers.All(delegate { return FakeSid; }),
                    delegate() { var s = bad.ScanNow(); s.UnreadCategories.Add(Category.Printer); return s; });
                var spoolPlan = FixPlan.Build(bad.ScanNow().Findings
                    .Where(f => f.FixKind == "spool-clear").ToList());
                var got = unreadRunner.Run(spoolPlan, null, CancellationToken.None, null);
                if (got.Count != 1 || !got[0].Ok) return "고치기가 안 됨";
                if (got[0].Verified || got[0].Message.IndexOf("다시 살펴보지 못해 확인하지 못했습니다", StringComparison.Ordinal) < 0)
                    return "확인 못 함인데 확인됨으로 보임";
                return null;
            });

            // The rescan delegate takes a progress sink, so the runner can forward rescan
            // progress; fix progress and rescan progress are collected in separate lists.
            rep.Check("고친 뒤 다시 점검이 진행을 알린다 (단계를 하기 전 0/1 → 다 끝나 1/1), 고치기 진행도 하기 전에 알린다", delegate
            {
                var bad = new World(rules);
                string progressUndoDir = Path.Combine(work, "undo-progress");
                Directory.CreateDirectory(progressUndoDir);
                var progressRunner = new FixRunner(bad.Ops, new UndoStore(progressUndoDir),
                    Fixers.All(delegate { return FakeSid; }),
                    delegate(IProgress<ValueTuple<int, int, string>> p) { return bad.ScanNow(p); });
                var spoolPlan = FixPlan.Build(bad.ScanNow().Findings
                    .Where(f => f.FixKind == "spool-clear").ToList());
                // 고치기 진행과 다시 점검 진행을 따로 모은다
                var fixProg = new List<ValueTuple<int, int, string>>();
                var progress = new List<ValueTuple<int, int, string>>();
                var got = progressRunner.Run(spoolPlan, new ListReport(fixProg), CancellationToken.None, new ListReport(progress));
                if (got.Count != 1 || !got[0].Ok) return "고치기가 안 됨";
                // Fix progress for one item must be exactly (0, task text) before and (1, null)
                // after. Rescan progress must be (0 of 1, step name) then (1, null).
                if (fixProg.Count != 2 || fixProg[0].Item1 != 0 || fixProg[0].Item3 == null
                    || fixProg[1].Item1 != 1 || fixProg[1].Item3 != null)
                    return "고치기 진행이 (0/1 지금 할 일 → 1/1) 이 아님: " + fixProg.Count + "건";
                if (progress.Count != 2
                    || progress[0].Item1 != 0 || progress[0].Item2 != 1 || string.IsNullOrEmpty(progress[0].Item3)
                    || progress[1].Item1 != 1 || progress[1].Item3 != null)
                    return "다시 점검 진행이 (0/1 단계 이름 → 1/1) 이 아님: " + progress.Count + "건";
                return null;
            });

            // (실제 자료 폴더가 바뀌지 않았는지는 finally 다음의 확인 항목이 본다)

            // ── 기록(로그): UTF-8 BOM 으로 쓰이고, 한국 시각이 붙고, 사용자 이름이 가려진다 ──
            rep.Check("기록(로그): UTF-8 BOM 으로 쓰이고, 한국 시각이 붙고, 경로 속 사용자 이름은 가려진다", delegate
            {
                // Writes to the temp log folder set in Run. The sample path contains a user-folder
                // name that must be replaced by "<사용자>".
                Log.Write("자가 점검 기록 시험", @"파일 C:\Users\홍길동\문서\a.txt 를 읽음");
                byte[] b = File.ReadAllBytes(Path.Combine(Log.Dir, "log.txt"));   // 임시 로그 폴더에 붙었다
                // The first three bytes must be the UTF-8 BOM (EF BB BF), and the text is decoded
                // from byte 3 without a BOM-aware decoder.
                if (b.Length < 4 || b[0] != 0xEF || b[1] != 0xBB || b[2] != 0xBF) return "BOM 이 없음";
                string text = new UTF8Encoding(false).GetString(b, 3, b.Length - 3);
                if (text.IndexOf("자가 점검 기록 시험", StringComparison.Ordinal) < 0)
                    return "한글이 깨지거나 줄이 없음";
                if (text.IndexOf("홍길동", StringComparison.Ordinal) >= 0
                    || text.IndexOf("<사용자>", StringComparison.Ordinal) < 0)
                    return "사용자 이름이 안 가려짐";
                // The newest line containing the marker is used. Its first 19 characters
                // ("yyyy-MM-dd HH:mm:ss") get " +09:00" appended and are parsed as a Korea-time
                // stamp.
                string row = text.Split('\n').LastOrDefault(l => l.IndexOf("자가 점검 기록 시험", StringComparison.Ordinal) >= 0);
                if (row == null || row.Length < 19) return "시각이 붙은 줄을 못 찾음";
                DateTimeOffset stamp;
                if (!DateTimeOffset.TryParseExact(row.Substring(0, 19) + " +09:00", "yyyy-MM-dd HH:mm:ss zzz",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out stamp))
                    return "시각 모양이 다름";
                // A gap of more than 5 minutes from Kst.Now fails, which catches a UTC or
                // local-time stamp on a machine outside Korea time.
                double mins = Math.Abs((Kst.Now() - stamp).TotalMinutes);
                if (mins > 5) return "기록된 시각이 지금의 한국 시각과 " + (int)mins + "분 어긋남";
                return null;
            });

            rep.Check("기록(대기 결과 pending): 점검 결과를 파일로 남기고 다시 읽으면 같다 (한글 그대로)", delegate
            {
                // Saved under the redirected DataDir, so the pending list must hold exactly this
                // one file; the file is then read back and compared row by row on title, severity
                // and detail.
                string file = PendingStore.Save(scanned);
                if (!File.Exists(file) || PendingStore.List().Count != 1) return "저장된 파일이 목록에 없음";
                ScanResult back = Json.ReadFile<ScanResult>(file);
                if (back == null || back.ScanId != scanned.ScanId || back.Findings.Count != scanned.Findings.Count)
                    return "읽은 결과가 다름";
                Finding f0 = scanned.Findings[0], f1 = back.Findings.First(f => f.Id == f0.Id);
                if (f1.Title != f0.Title || f1.Severity != f0.Severity || f1.Detail != f0.Detail)
                    return "제목·무게·근거가 다름";
                return null;
            });

            rep.Check("기록(오류 보고 대기함): 못 보낸 보고를 파일로 남기고 계정 이름은 지운다", delegate
            {
                // ErrorReporter is pointed at a temp folder for this check, and finally clears it
                // with empty strings.
                string errDir = Path.Combine(work, "error_reports");
                Directory.CreateDirectory(errDir);
                EvteFen.ErrorReporter.ResetForTest("PCSolver", AppInfo.Version, errDir);
                try
                {
                    EvteFen.ErrorReporter.SaveToQueue(EvteFen.ErrorReporter.BuildJson(
                        "자가 점검", "오류 보고 경로", @"C:\Users\홍길동\a 에서 문제", ""));
                    string[] made = Directory.GetFiles(errDir, "*.json");
                    if (made.Length != 1) return "대기함에 " + made.Length + "건";
                    string text = File.ReadAllText(made[0], Encoding.UTF8);
                    if (text.IndexOf("\"program\":\"PCSolver\"", StringComparison.Ordinal) < 0) return "프로그램 이름이 없음";
                    if (text.IndexOf("홍길동", StringComparison.Ordinal) >= 0
                        || text.IndexOf("자가 점검", StringComparison.Ordinal) < 0) return "계정 이름이 남았거나 한글이 깨짐";
                }
                finally { EvteFen.ErrorReporter.ResetForTest("", "", ""); }
                return null;
            });

            // ── 서버 짝 + 올리기 — 가짜 연결(SelfTestTransport)로 손님 화면이 보내는 일과 같은
            //   길을 지나가 본다: 짝 맺기 · 정리한 번호만 나간다 · 점검 → 고친 결과 순서 ·
            //   열쇠(접속 글쇠) 첨부 · 사용자 이름을 가린 글이 올라간다 ──
            string upDir = Path.Combine(work, "upload-pending");
            // The session's pending-folder provider returns this temp folder, so SendPending reads
            // and moves only files written by these checks.
            Directory.CreateDirectory(upDir);
            var net = new SelfTestTransport();
            var session = new PairSession(new ServerClient(net), delegate { return upDir; });

            // Five bad inputs (5 digits, 7 digits, a letter, full-width digits, empty) must be
            // refused locally with the same message and no transport call.
            rep.Check("서버 연결: 공백·하이픈은 버리고 ASCII 숫자 6자리만 받으며, 틀린 모양은 서버에 묻지 않고, 맺은 뒤에야 열쇠가 요청에 붙는다", delegate
            {
                // 틀린 모양은 가짜 연결이 한 번도 불리지 않았어야 한다
                foreach (string bad in new[] { "48291", "4829133", "48a913", "４８２９１３", "" })
                {
                    PairResult r = session.Connect(bad);
                    if (r.Ok || r.Error != "휴대폰에 나온 6자리 숫자를 넣어 주세요")
                        return "틀린 번호 「" + bad + "」 를 거절하지 않음";
                }
                if (net.Calls.Count != 0 || session.IsPaired) return "틀린 번호가 서버까지 감";
                // Surrounding spaces and the hyphen are dropped, so " 482-913 " must reach the
                // server as "482913" in one call with no bearer token.
                PairResult res = session.Connect(" 482-913 ");   // 사람이 적은 모양 — 붙여넣기
                if (!res.Ok || !session.IsPaired) return "짝을 맺지 못함: " + res.Error;
                if (net.Calls.Count != 1 || net.Calls[0].Json.IndexOf("\"482913\"", StringComparison.Ordinal) < 0)
                    return "서버로 간 번호가 정리한 6자리가 아님";
                if (net.Calls[0].Bearer != null) return "짝 맺기 요청에 열쇠가 붙음";  // 첫 맺기는 열쇠 없이
                // 손님 화면 머리말의 고객 줄 — 서버 답의 고객 · 기사 이름으로 만든다
                string cust = ScreenState.CustomerLineFor(session.Pair);
                // The customer line is built from the names in the fake pair answer.
                if (cust != "고객: 예시 식당 (기사 예시기사)") return "머리말 고객 줄이 다름: " + cust;
                return null;
            });

            // 지금 올릴 결과 — 점검 결과에 사용자 경로와 고치기용 값이 든 줄을 더한다
            ScanResult toSend = new ScanResult
            {
                ScanId = Guid.NewGuid().ToString("N"), AtKst = Kst.Now(), AppVersion = AppInfo.Version
            };
            // The upload payload is the unfixed scan plus one extra row whose detail holds a user
            // path and whose Data holds a value that must never be sent.
            toSend.Findings.AddRange(scanned.Findings);
            // Data(고치기용 값)는 올라가지 않아야 한다
            Finding secret = new Finding { Id = "예시:사용자경로", Category = Category.Adware, Severity = Severity.Caution,
                                           Title = "예시 줄", Detail = @"C:\Users\홍길동\AppData\예시.exe 를 시작함" };
            secret.Data["secret"] = "고치기용값-올라가면-안-됨";
            toSend.Findings.Add(secret);
            // Both file names come from the same stamp, and the fix report has the "fix-" prefix
            // and the same ScanId, so the pair uploads together.
            string scanFile = Path.Combine(upDir, Kst.FileStamp(toSend.AtKst) + ".json");
            Json.WriteFile(scanFile, toSend, false);
            string fixFile = Path.Combine(upDir, "fix-" + Kst.FileStamp(toSend.AtKst) + ".json");
            Json.WriteFile(fixFile, new FixReport     // 고친 결과는 ScanId 가 올라간 점검과 같아야 한다
                { ReportId = Guid.NewGuid().ToString(), ScanId = toSend.ScanId, AtKst = Kst.Now(), LogTail = "" }, false);

            // Calls are cleared first so only this upload is counted. Both files must be sent in
            // scan-then-fix order with a token, moved to "sent", masked in content, stripped of
            // Data, and the same-PC line must be built from the fake answer's last visit.
            rep.Check("서버 올리기: 점검 → 고친 결과 순서로 올라가 sent 로 옮겨지고, 사용자 이름은 가려지고 고치기용 값(Data)은 실리지 않고, 같은 PC 줄이 나온다", delegate
            {
                net.Calls.Clear();
                UploadSummary sum = session.SendPending(System.Threading.CancellationToken.None, null);
                if (sum.Total != 2 || sum.Sent != 2 || sum.Failed != 0)
                    return "올림 " + sum.Sent + " / 전체 " + sum.Total + " / 못 올림 " + sum.Failed;
                if (File.Exists(scanFile) || File.Exists(fixFile)) return "올린 파일이 대기함에 남음";
                if (!File.Exists(Path.Combine(upDir, "sent", Path.GetFileName(scanFile)))) return "sent 로 옮겨지지 않음";
                if (net.Calls.Count != 2 || net.Calls[0].Path != "/api/upload/scan"
                    || net.Calls[1].Path != "/api/upload/fix-report") return "올라간 순서가 점검 → 고친 결과가 아님";
                if (net.Calls.Any(c => string.IsNullOrEmpty(c.Bearer))) return "열쇠 없이 올라간 요청이 있음";
                string sentText = net.Calls[0].Json;
                if (sentText.IndexOf("홍길동", StringComparison.Ordinal) >= 0) return "사용자 이름이 그대로 올라감";
                if (sentText.IndexOf("<사용자>", StringComparison.Ordinal) < 0) return "사용자 이름이 가려진 자리가 없음";
                if (sentText.IndexOf("고치기용값", StringComparison.Ordinal) >= 0) return "고치기용 값(Data)이 올라감";
                // 같은 PC 줄은 서버가 준 지난번 방문 글을 넣어 만든다
                string match = ScreenState.MatchLine(session.LatestAnswer);
                if (match != "같은 PC 확인됨 — " + UploadTexts.LastVisit("2026-10-30 14:30", "예시 한 일"))
                    return "같은 PC 줄이 다름: " + match;
                return null;
            });

            // A second scan file with a new ScanId serves the disconnect, cancel and resend checks
            // that follow.
            string scanFile2 = Path.Combine(upDir, Kst.FileStamp(toSend.AtKst) + "-2.json");
            toSend.ScanId = Guid.NewGuid().ToString("N");
            Json.WriteFile(scanFile2, toSend, false);
            // With Down set, the one pending file fails. It must stay in place with the connection
            // message, the upload note must promise the next connection, and pairing must survive.
            rep.Check("서버 올리기: 연결이 끊기면 파일은 대기함에 그대로 남고 「올리지 못했습니다」 로 알리며 짝은 풀리지 않는다", delegate
            {
                net.Down = true;
                UploadSummary sum = session.SendPending(System.Threading.CancellationToken.None, null);
                net.Down = false;
                if (sum.Sent != 0 || sum.Failed != 1) return "올림 " + sum.Sent + " / 못 올림 " + sum.Failed;
                if (!File.Exists(scanFile2)) return "못 올린 파일이 대기함에서 사라짐";
                if (sum.FirstError != "서버에 연결하지 못했습니다 — 인터넷 연결을 확인하고 다시 눌러 주세요. 점검 결과는 이 PC 에 남아 있습니다")
                    return "끊김 안내 글이 다름";
                if (!UploadTexts.UploadResult(sum).StartsWith("올리지 못했습니다", StringComparison.Ordinal))
                    return "결과 글이 다름: " + UploadTexts.UploadResult(sum);
                string note = UploadTexts.FixUploadNote(sum);
                if (note == null || note.IndexOf("다음 연결 때 올립니다", StringComparison.Ordinal) < 0)
                    return "고친 뒤 안내에 「다음 연결 때」 가 없음";
                if (!session.IsPaired) return "끊겼다고 짝이 풀림";
                return null;
            });

            // The token is cancelled before sending, so nothing may be sent and one file must
            // remain. A normal send right after must upload it and remove it from the folder.
            rep.Check("서버 올리기: [그만두기] 는 더 보내지 않고 파일을 그대로 두며, 다시 연결되면 남은 것이 올라간다", delegate
            {
                int before = net.Calls.Count;
                var cts = new System.Threading.CancellationTokenSource();
                cts.Cancel();
                UploadSummary sum = session.SendPending(cts.Token, null);
                if (!sum.Cancelled || sum.Remaining != 1 || sum.Failed != 0 || sum.Sent != 0)
                    return "그만두기 결과가 다름";
                if (net.Calls.Count != before) return "그만둔 뒤에도 서버로 보냄";
                if (!File.Exists(scanFile2)) return "그만둔 파일이 사라짐";
                if (session.SendPending(System.Threading.CancellationToken.None, null).Sent != 1 || File.Exists(scanFile2))
                    return "다시 연결된 뒤 올라가지 않음";
                return null;
            });

            // The refused ScanId makes the fake server answer 400, and the second file is not
            // valid JSON. Both must go to "rejected", count as Rejected rather than Failed, and
            // never be promised for the next connection.
            rep.Check("서버 올리기: 서버가 받지 않는 파일 · 읽을 수 없는 파일은 rejected 로 치우고 실패로 세지 않으며 「다음 연결 때」 라고 하지 않는다", delegate
            {
                // 서버가 모양이 맞지 않는다고 답하는 파일(가짜 연결이 400을 돌려주는 표식) + 아예 읽을 수 없는 파일
                toSend.ScanId = SelfTestTransport.RefusedScanId;
                string refusedFile = Path.Combine(upDir, Kst.FileStamp(toSend.AtKst) + "-3.json");
                Json.WriteFile(refusedFile, toSend, false);
                string badFile = Path.Combine(upDir, Kst.FileStamp(toSend.AtKst) + "-4.json");
                File.WriteAllText(badFile, "{ 깨진 글");
                UploadSummary sum = session.SendPending(System.Threading.CancellationToken.None, null);
                if (sum.Rejected != 2 || sum.Failed != 0 || sum.Sent != 0)
                    return "치움 " + sum.Rejected + " / 못 올림 " + sum.Failed + " / 올림 " + sum.Sent;
                string rejDir = Path.Combine(upDir, "rejected");
                if (File.Exists(refusedFile) || File.Exists(badFile)) return "치운 파일이 대기함에 남음";
                if (!File.Exists(Path.Combine(rejDir, Path.GetFileName(refusedFile)))
                    || !File.Exists(Path.Combine(rejDir, Path.GetFileName(badFile))))
                    return "rejected 로 옮겨지지 않음";
                string note = UploadTexts.FixUploadNote(sum) ?? "";
                if (note.IndexOf("다음 연결", StringComparison.Ordinal) >= 0)
                    return "치운 파일을 「다음 연결 때 올립니다」 라고 함: " + note;
                if (UploadTexts.UploadResult(sum) != UploadTexts.RejectedNote(2)) return "결과 글이 다름: " + UploadTexts.UploadResult(sum);
                return null;
            });

            // With OtherCustomers = 2 the fake answer carries another customer's name; the match
            // line must omit that name and any 「 quote and end with the phone notice.
            rep.Check("같은 PC 줄: 다른 고객으로도 기록된 PC 면 이름 없이 「휴대폰에서 확인하세요」 만 나온다", delegate
            {
                toSend.ScanId = Guid.NewGuid().ToString("N");
                Json.WriteFile(Path.Combine(upDir, Kst.FileStamp(toSend.AtKst) + "-5.json"), toSend, false);
                net.OtherCustomers = 2;
                UploadSummary sum = session.SendPending(System.Threading.CancellationToken.None, null);
                net.OtherCustomers = 0;
                if (sum.Sent != 1) return "올라가지 않음";
                string match = ScreenState.MatchLine(session.LatestAnswer) ?? "";
                if (match.IndexOf(SelfTestTransport.OtherName, StringComparison.Ordinal) >= 0 || match.IndexOf('「') >= 0)
                    return "다른 고객 이름이 화면에 나옴: " + match;
                if (!match.EndsWith("\n이 PC 는 전에 다른 고객으로 기록돼 있습니다 — 휴대폰에서 확인하세요", StringComparison.Ordinal))
                    return "다른 고객 줄이 없음: " + match;
                return null;
            });

            // ── AI 진단 칸 — 가짜 연결의 답을 화면 규칙으로 그려 본다:
            //   첫 답에서 목록의 줄로 이어지는 [고치기] · 연결이 끝나면 더 묻지 않음 ──
            rep.Check("AI 진단 칸: 가짜 연결의 첫 답(고치기 있는 후보)이 지금 목록의 그 줄 [고치기] 로 이어지고(가린 Id 포함), 고치기 종류가 다르면 단추가 없다", delegate
            {
                // PC 진단 묻기는 올린 점검의 ScanId 로 보낸다
                net.Calls.Clear();
                // Asks with the ScanId last written at 1152. One call to the diagnosis path with a
                // bearer token is expected, and its body must contain that ScanId.
                DiagnosisAnswer ans = session.AskDiagnosis(toSend.ScanId);
                if (net.Calls.Count != 1 || net.Calls[0].Path != "/api/pc/diagnosis"
                    || string.IsNullOrEmpty(net.Calls[0].Bearer)) return "묻는 길 · 열쇠가 다름";
                if (net.Calls[0].Json.IndexOf(toSend.ScanId, StringComparison.Ordinal) < 0)
                    return "이 점검의 ScanId 를 묻지 않음";
                if (!ans.Ok || ans.View == null || ans.View.State != "first")
                    return "첫 답을 읽지 못함 (답 번호 " + ans.Status + ")";
                // 사용자 경로가 든 줄 — 서버 답의 ②번 후보는 이 Id 를 가린 모양으로 가리킨다
                var pathRow = new Finding { Id = SelfTestTransport.UserPathRowId,
                    Category = Category.Adware, Severity = Severity.Danger, Title = "예시 줄",
                    FixKind = "run-entry-off", FixLabel = "끄기" };
                // A row with a user path is added. The server answer's second candidate names this
                // row by its masked Id, so it links only if AiPanel applies the same masking.
                var rows = new List<Finding>(scanned.Findings) { pathRow };
                // Expected links: candidate 1 to the spool row, candidate 2 to the user-path row,
                // and candidate 3 to nothing because its fix kind does not match the spool row's.
                AiPanelModel m = AiPanel.Build(ans.View, rows, new HashSet<string>(), session.IsPaired);
                if (m.Candidates.Count != 3) return "후보가 " + m.Candidates.Count + "개";
                var spoolRow = rows.First(f => f.Id == "spool");
                if (m.Candidates[0].FixFinding != spoolRow) return "①번 후보의 [고치기] 가 인쇄 대기 줄로 이어지지 않음";
                if (m.Candidates[1].FixFinding != pathRow) return "②번 후보(가린 Id)의 [고치기] 가 그 줄로 이어지지 않음";
                if (m.Candidates[2].FixFinding != null) return "고치기 종류가 다른 ③번에 단추가 붙음";
                // Marking "spool" as already fixed must remove the first candidate's button.
                var done = new HashSet<string> { "spool" };
                if (AiPanel.Build(ans.View, rows, done, true).Candidates[0].FixFinding != null)
                    return "이미 고친 줄에 단추가 붙음";
                if (!m.ShowFeedback || m.StatusText != "첫 답입니다 — 곧 한 번 더 살펴봅니다")
                    return "상태 줄 · 회신 줄이 다름";
                return null;
            });

            rep.Check("AI 진단 칸: 묻기에 401(연결 끝남)이 오면 한 번에 멈추고 「연결이 끝났습니다 — 휴대폰에서 보세요」", delegate
            {
                // 회신 기다림 없음 — 한 번 가서 멈춘다
                net.Calls.Clear();
                // With DiagnosisExpired set the fake server answers 401. AiWatch must stop with
                // Expired after one call without calling the wait delegate, and the flag is reset
                // in finally.
                net.DiagnosisExpired = true;
                DiagnosisAnswer last = null;
                int waits = 0;
                AiStop stop;
                try
                {
                    stop = AiWatch.Run(
                        delegate { return session.AskDiagnosis(toSend.ScanId); },
                        delegate(DiagnosisAnswer a) { last = a; },
                        delegate { waits++; return true; },
                        delegate { return DateTime.UtcNow; },
                        System.Threading.CancellationToken.None);
                }
                finally { net.DiagnosisExpired = false; }
                if (stop != AiStop.Expired) return "멈춘 까닭이 " + stop;
                if (net.Calls.Count != 1 || waits != 0) return "멈추지 않고 " + net.Calls.Count + "번 물음";
                if (AiPanel.NoteFor(last) != "연결이 끝났습니다 — 이 진단은 휴대폰에서 보세요")
                    return "안내 글이 다름: " + AiPanel.NoteFor(last);
                return null;
            });

            rep.Check("관리자 권한: 이미 관리자면 그대로 · 아니면 한 번 다시 띄움 · 「아니요」 면 점검만 (꺼지지 않음)", delegate
            {
                // Decide's outcomes for four boolean combinations, compared by position: the first
                // true gives RunAsIs, all false gives Relaunch, and the third or fourth true alone
                // gives ContinueCheckOnly.
                if (Elevation.Decide(true, false, false, false) != ElevationAction.RunAsIs) return "관리자인데 그대로 돌지 않음";
                if (Elevation.Decide(false, false, false, false) != ElevationAction.Relaunch) return "관리자가 아닌데 다시 띄우지 않음";
                if (Elevation.Decide(false, false, false, true) != ElevationAction.ContinueCheckOnly) return "「아니요」 인데 점검만이 아님";
                if (Elevation.Decide(false, false, true, false) != ElevationAction.ContinueCheckOnly) return "다시 띄운 쪽이 또 띄우려 함";
                return null;
            });
        }

        // ─────────────────────────────────────────────────────────────
        // 자가 점검에 묶인 보조 시설
        // ─────────────────────────────────────────────────────────────

        /// <summary>블루스크린 기록 한 건 — 기준 시각에서 day 일 hour 시간 뒤, 인자는 모두 0.</summary>
        private static BugCheckRecord CrashBug(uint code, int day, int hour)
        {
            // Bug check records differ only in code and time; the four parameters are all zero.
            return new BugCheckRecord
            {
                AtUtc = CrashBase.AddDays(day).AddHours(hour),
                Code = code, Params = new ulong[4]
            };
        }

        /// <summary>
        /// All planted event times are offsets from this fixed UTC instant, so their order and the
        /// newest-first checks do not depend on when the test runs.
        /// </summary>
        private static readonly DateTime CrashBase = new DateTime(2026, 10, 20, 5, 30, 0, DateTimeKind.Utc);

        /// <summary>실제 점검 단계 이름 목록. 비어 있으면(null) 단계 목록 확인을 건너뛴다.</summary>
        internal static IReadOnlyList<string> RealStepNames { get; set; }

        // ─────────────────────────────────────────────────────────────
        // 부품 — 가짜 PC(World) · 가짜 모으기 단계
        // ─────────────────────────────────────────────────────────────

        private static string Expect(Finding f, Severity severity, string fixKind)
        {
            // Checks in order (missing row, severity, fix kind) and reports only the first
            // mismatch; a null fixKind means the row must offer no fix.
            if (f == null) return "해당 줄이 없음";
            if (f.Severity != severity) return "무게가 " + f.Severity + " (기대 " + severity + ")";
            if (f.FixKind != fixKind) return "고치기 종류가 " + f.FixKind + " (기대 " + fixKind + ")";
            return null;
        }

        /// <summary>수리가 건드릴 수 있는 모든 상태를 글자로 — 되돌린 뒤 전 상태와 비교용.</summary>
        private static string Snapshot(MemoryOps o)
        {
            // Each section has its own letter prefix and is sorted with ordinal order, so equal
            // states give equal strings whatever order the dictionaries hold their entries in.
            // Byte values are written as hex.
            var sb = new StringBuilder();
            foreach (var kv in o.Registry.OrderBy(k => k.Key, StringComparer.Ordinal))
                sb.Append("S|").Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
            foreach (var kv in o.ExpandStrings.OrderBy(k => k, StringComparer.Ordinal))
                sb.Append("E|").Append(kv).Append('\n');
            foreach (var kv in o.RegistryBytes.OrderBy(k => k.Key, StringComparer.Ordinal))
                sb.Append("B|").Append(kv.Key).Append('=').Append(StartupApproved.ToHex(kv.Value)).Append('\n');
            foreach (var kv in o.Tasks.OrderBy(k => k.Key, StringComparer.Ordinal))
                sb.Append("T|").Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
            foreach (var kv in o.Printers.OrderBy(k => k.Key, StringComparer.Ordinal))
                sb.Append("P|").Append(kv.Key).Append('=').Append(kv.Value.Driver).Append('|')
                  .Append(kv.Value.Port).Append('|').Append(kv.Value.PrintProcessor).Append('|')
                  .Append(kv.Value.Datatype).Append('\n');
            foreach (var kv in o.Services.OrderBy(k => k.Key, StringComparer.Ordinal))
                sb.Append("V|").Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Extension method on Dictionary, allowed because SelfTest is a static class; a missing
        /// key gives null instead of an exception.
        /// </summary>
        private static T GetOrNull<T>(this Dictionary<string, T> d, string key) where T : class
        {
            T v;
            return d.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>폴더가 있는지, 있으면 안의 파일 수 — 점검 앞뒤를 비교하는 글.</summary>
        private static string Peek(string dir)
        {
            // Counts files in all subfolders. A folder that cannot be read gives a fixed text, so
            // the before and after texts still compare equal if it stays unreadable.
            try
            {
                if (!Directory.Exists(dir)) return "없음";
                return "있음(파일 " + Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length + "개)";
            }
            catch (Exception)
            {
                return "있음(읽지 못함)";
            }
        }

        private static string OneLine(string s)
        {
            // Flattens line breaks so each failure stays on one line of the report.
            return (s ?? "").Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// The StartupApproved value planted before any fix. World stores a clone, so fixes and
        /// undo never touch this array, and the undo check compares against it.
        /// </summary>
        private static readonly byte[] PrevApproved = new byte[] {
            0x02, 0, 0, 0, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 };

        /// <summary>가짜 PC — 메모리 속 시스템(MemoryOps)에 문제를 심어 두고, 그것을 모으는
        /// 단계와 화면과 같은 판정 묶음을 함께 내준다.</summary>
        private sealed class World
        {
            /// <summary>
            /// Builds the MemoryOps composite key for a value under the HKCU Run key, the same path
            /// WorldStep enumerates.
            /// </summary>
            public static string RunKeyOf(string name)
            {
                return MemoryOps.RegKey("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Run", name, false);
            }

            /// <summary>
            /// Key for the same value name under the StartupApproved Run key, where the disable fix
            /// writes its flag.
            /// </summary>
            public static string ApprovedKeyOf(string name)
            {
                return MemoryOps.RegKey("HKCU",
                    @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", name, false);
            }

            /// <summary>
            /// The whole fake system for this World; each World has its own, so fixes in one do not
            /// show in another.
            /// </summary>
            public readonly MemoryOps Ops = new MemoryOps();

            public World(AdwareRules rules)
            {
                // 우리가 심어 둔 대상만 정확히 건드리는지 보려고 멀쩡한 시작 항목도 하나 넣어 둔다
                Ops.Registry[RunKeyOf(BadStartup)] = @"C:\Users\예시\AppData\Roaming\예시\a.exe";
                Ops.Registry[RunKeyOf(GoodStartup)] = @"C:\Program Files\예시\ok.exe";
                // A clone is stored so later writes to this entry cannot change PrevApproved.
                Ops.RegistryBytes[ApprovedKeyOf(BadStartup)] = (byte[])PrevApproved.Clone();

                // True means enabled; task-off is expected to set it to false and its undo to set
                // it back.
                Ops.Tasks[BadTask] = true;
                Ops.Services["Spooler"] = true;
                // Both first-pair printers start on the dead port with the same processor and
                // datatype, which Snapshot includes so an undone copy delete must recreate them
                // exactly.
                foreach (string name in new[] { Printer1, PrinterCopy })
                    Ops.Printers[name] = new MemoryOps.MemPrinter
                    {
                        Driver = Driver, Port = DeadPort, PrintProcessor = "winprint", Datatype = "RAW"
                    };
                // 「지울 사본에서 원본의 포트를 되돌리지 않는다」 를 검사하려고 죽은 USB003 원본 +
                // 같은 드라이버의 「(1 복사)」 사본(산 USB004)을 따로 둔다
                Ops.Printers[Printer2] = new MemoryOps.MemPrinter
                {
                    Driver = Driver, Port = Printer2DeadPort, PrintProcessor = "winprint", Datatype = "RAW"
                };
                Ops.Printers[Printer2Copy] = new MemoryOps.MemPrinter
                {
                    Driver = Driver, Port = Printer2CopyPort, PrintProcessor = "winprint", Datatype = "RAW"
                };
                // Three files waiting; spool-clear is expected to bring this to 0.
                Ops.SpoolFiles = 3;

                // The judges match the screen's three groups so ScanNow results match a real scan
                // in form.
                Step = new WorldStep(Ops);
                Judges = new Scan.JudgeStep[]
                {
                    new Scan.JudgeStep("광고·악성코드 판정", delegate(ScanContext c)
                        { return AdwareJudge.Judge(c.Adware, rules); }),
                    new Scan.JudgeStep("프린터 판정", delegate(ScanContext c) {
                        return PrinterJudge.Judge(c.Printer); }),
                    new Scan.JudgeStep("PC 상태 판정", delegate(ScanContext c) {
                        return HealthJudge.Judge(c.Health); })
                };
            }

            public readonly ICollectStep Step;
            public readonly IReadOnlyList<Scan.JudgeStep> Judges;

            /// <summary>가짜 PC 를 한 번 모으고 판정한다 — 화면과 같은 Scan.RunWith 를 부른다.</summary>
            public ScanResult ScanNow(IProgress<ValueTuple<int, int, string>> progress = null)
            {
                // Runs the full collect-and-judge path with only this World's step, so an optional
                // progress sink can be passed in for the progress check.
                return Scan.RunWith(new ICollectStep[] { Step }, progress, CancellationToken.None,
                    false, Judges);
            }

            /// <summary>
            /// Id shape for a Run-key startup row: "run", hive, key path and value name joined by
            /// colons.
            /// </summary>
            public static readonly string StartupId = @"run:HKCU:Software\Microsoft\Windows\CurrentVersion\Run:" + BadStartup;
        }

        private sealed class ListReport : IProgress<ValueTuple<int, int, string>>
        {
            /// <summary>
            /// Collects every progress report in order into the caller's list so checks can compare
            /// exact sequences.
            /// </summary>
            private readonly List<ValueTuple<int, int, string>> _into;
            public ListReport(List<ValueTuple<int, int, string>> into) { _into = into; }
            public void Report(ValueTuple<int, int, string> v) { _into.Add(v); }
        }

        private sealed class WorldStep : ICollectStep
        {
            private readonly MemoryOps _ops;
            public WorldStep(MemoryOps ops) { _ops = ops; }
            public string Name { get { return "자가 점검용 가짜 PC"; } }
            /// <summary>
            /// Reads registry, tasks, printers and services back through MemoryOps, so every fix or
            /// undo shows up in the next scan. Disk, drive and event data are constant and never
            /// change between scans.
            /// </summary>
            public void Run(ScanContext ctx)
            {
                foreach (string key in _ops.GetRegistryValueNames("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Run", false))
                {
                    ctx.Adware.Startup.Add(new StartupEntry
                    {
                        Location = "HKCU Run", Hive = "HKCU", KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run",
                        Name = key,
                        Command = _ops.GetRegistryString("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Run", key, false),
                        DisabledByUser = StartupApproved.IsDisabled(
                            _ops.GetRegistryBytes("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", key, false))
                    });
                }
                // The task list is copied with ToList before iterating; every task gets the same
                // browser command with a web address.
                foreach (var kv in _ops.Tasks.ToList())
                    ctx.Adware.Tasks.Add(new ScheduledTaskInfo
                    {
                        Path = kv.Key, Enabled = kv.Value,
                        Command = @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                        Arguments = "http://example.com"
                    });
                var printers = new List<PrinterInfo>();
                // Only the first printer listed gets the spool files as jobs and stuck jobs, so
                // one spool row appears however many printers there are.
                foreach (string name in _ops.ListPrinters())
                    printers.Add(new PrinterInfo
                    {
                        Name = name,
                        Driver = _ops.GetPrinterDriver(name),
                        Port = _ops.GetPrinterPort(name),
                        Jobs = printers.Count == 0 ? _ops.SpoolFiles : 0,
                        StuckJobs = printers.Count == 0 ? _ops.SpoolFiles : 0
                    });
                ctx.Printer.Printers = printers;
                // Live ports are fixed at USB002 and USB004 whatever the printers use, so USB001
                // and USB003 stay dead.
                ctx.Printer.PresentUsbPorts = new List<string> { LivePort, Printer2CopyPort };
                ctx.Printer.SpoolerRunning = _ops.IsServiceRunning("Spooler");
                ctx.Printer.UsbReconnects7d = 0;
                ctx.Health.Disks.Add(new DiskHealthInfo
                {
                    Letters = "C:", Model = "예시 디스크", ReadOk = true, HasMedia = true,
                    HasRealloc = true, MediaErrors = 2UL
                });
                ctx.Health.Drives.Add(new DriveSpace { Letter = "C:", TotalBytes = 500L << 30, FreeBytes = 300L << 30 });
                ctx.Health.Drives.Add(new DriveSpace { Letter = "D:", TotalBytes = 1000L << 30, FreeBytes = 50L << 30 });
                // 블루스크린 — 0x1A 세 건, 0x124 한 건
                ctx.Health.BugCheckRecords = new List<BugCheckRecord>
                {
                    CrashBug(0x1A, 1, 5), CrashBug(0x1A, 3, 7), CrashBug(0x1A, 5, 2), CrashBug(0x124, 4, 9)
                };
                // The thirty-day count equals the four planted records.
                ctx.Health.BugChecks30d = ctx.Health.BugCheckRecords.Count;

                // 오류 기록 — 같은 프로그램이 꺼짐 두 번 · 응답 없음 한 번
                ctx.Health.AppFails = new List<AppFailRecord>
                {
                    new AppFailRecord { AtUtc = CrashBase.AddDays(1), Kind = AppFailKind.Crash,
                        Exe = CrashExe, Module = "clr.dll" },
                    new AppFailRecord { AtUtc = CrashBase.AddDays(2), Kind = AppFailKind.Crash,
                        Exe = CrashExe, Module = "clr.dll" },
                    new AppFailRecord { AtUtc = CrashBase.AddDays(3), Kind = AppFailKind.Hang,
                        Exe = CrashExe, Module = null }
                };
                // One hardware error with EventId 19 and Fatal = false, which the judge is
                // expected to report as a corrected error.
                ctx.Health.HardwareErrors = new List<HardwareErrorRecord>
                {
                    new HardwareErrorRecord { AtUtc = CrashBase.AddDays(2), EventId = 19,
                        Component = "프로세서(CPU)", Fatal = false }
                };
                ctx.Health.PowerLosses = new List<PowerLossRecord>
                {
                    new PowerLossRecord { AtUtc = CrashBase.AddDays(6), BugcheckCode = 0 }
                };
            }
        }

        /// <summary>건강 입력에 덤프 해부 결과 같은 값을 심기만 하는 단계 — 실제 덤프 파일 없이
        /// 판정 줄을 시험한다.</summary>
        private sealed class PlantStep : ICollectStep
        {
            /// <summary>
            /// Holds a name and a delegate so a check can fill ScanContext with any values and run
            /// them through the real Scan.RunWith and judges.
            /// </summary>
            private readonly string _name;
            private readonly Action<ScanContext> _plant;
            public PlantStep(string name, Action<ScanContext> plant) { _name = name; _plant = plant; }
            public string Name { get { return _name; } }
            public void Run(ScanContext ctx) { _plant(ctx); }
        }

        /// <summary>일부러 던지는 모으기 단계 — 「하나가 멈춰도 나머지는 돈다」 를 본다.</summary>
        private sealed class ThrowingStep : ICollectStep
        {
            /// <summary>
            /// Always throws, to check that Scan.RunWith turns one failing collector into a
            /// collector error and keeps running the rest.
            /// </summary>
            public string Name { get { return "고장 난 단계"; } }
            public void Run(ScanContext ctx) { throw new InvalidOperationException("자가 점검이 일부러 낸 오류"); }
        }

        /// <summary>서버 대신 답하는 가짜 연결 — 짝 맺기 · 올리기 · 진단 묻기에 정해진 답을 주고,
        /// 받은 요청을 Calls 에 남겨 시험이 살펴보게 한다.</summary>
        private sealed class SelfTestTransport : IServerTransport
        {
            /// <summary>
            /// Names returned in the fake pair answer; the header check expects them in the
            /// customer line.
            /// </summary>
            public const string CustomerName = "예시 식당";
            public const string TechName = "예시기사";
            public const string LastDid = "예시 한 일";
            /// <summary>이 Id 가 실린 점검에는 형식이 맞지 않아 받지 못했다는 400 답을 준다.</summary>
            public const string RefusedScanId = "selftest-refused";
            /// <summary>다른 고객으로 기록된 PC 일 때 답에 실리는 이름 — 화면에 나가면 안 된다.</summary>
            public const string OtherName = "예시 다른손님";
            /// <summary>켜 두면 모든 요청이 연결 끊김으로 끝난다.</summary>
            public bool Down;
            /// <summary>올리기 답에 실을 다른 고객 수.</summary>
            public int OtherCustomers;
            /// <summary>켜 두면 진단 묻기에 401(연결 끝남)로 답한다.</summary>
            public bool DiagnosisExpired;

            /// <summary>
            /// A Run-key row Id that contains a user folder path; FirstAnswer sends it back only in
            /// masked form.
            /// </summary>
            public const string UserPathRowId = "run:file:C:\\Users\\예시사용자\\AppData\\예시.exe";

            /// <summary>
            /// Every request is recorded, including those answered as disconnected, so checks can
            /// count calls and inspect paths, bodies and bearer tokens.
            /// </summary>
            public readonly List<Call> Calls = new List<Call>();

            /// <summary>PC 진단의 첫 답 — 후보 셋: ① 인쇄 대기 줄 고치기, ② 사용자 경로를 가린
            /// Id 의 줄 고치기, ③ 고치기 종류가 맞지 않는 후보.</summary>
            private static string FirstAnswer()
            {
                // The Id is masked with the same Scrub.UserPaths used for uploads, then
                // backslashes are doubled so it stays a valid JSON string.
                string maskedId = Scrub.UserPaths(UserPathRowId).Replace("\\", "\\\\");
                return "{\"state\":\"first\",\"failKind\":null,\"reviewSameAi\":false,\"reviewReason\":null," +
                    "\"answer\":{\"summary\":\"예시 설명\",\"confidence\":\"medium\",\"candidates\":[" +
                    "{\"rank\":1,\"cause\":\"예시 원인 1\",\"likelihood\":\"high\",\"evidence\":[\"spool\"]," +
                    "\"howToCheck\":\"예시\",\"steps\":[\"예시\"],\"fix\":{\"findingId\":\"spool\"," +
                    "\"fixKind\":\"spool-clear\",\"name\":\"예시\"},\"parts\":null}," +
                    "{\"rank\":2,\"cause\":\"예시 원인 2\",\"likelihood\":\"medium\",\"evidence\":[]," +
                    "\"howToCheck\":\"\",\"steps\":[]," +
                    "\"fix\":{\"findingId\":\"" + maskedId + "\",\"fixKind\":\"run-entry-off\",\"name\":\"예시\"},\"parts\":null},"
                    + "{\"rank\":3,\"cause\":\"예시 원인 3\",\"likelihood\":\"low\",\"evidence\":[],\"howToCheck\":\"\"," +
                    "\"steps\":[],\"fix\":{\"findingId\":\"spool\",\"fixKind\":\"uninstall\",\"name\":\"예시\"},\"parts\":\"예시 부품\"}" +
                    "],\"sources\":[]},\"feedback\":null,\"pendingNew\":null}";
            }

            /// <summary>
            /// Answers by path: diagnosis (200, or 401 when expired), pair (200 with token and
            /// names), scan upload (200 with a same-PC match, or 400 for the refused Id), fix
            /// report (200), anything else 404.
            /// </summary>
            public TransportAnswer PostJson(string path, string json, string bearer, TimeSpan timeout)
            {
                Calls.Add(new Call { Path = path, Json = json, Bearer = bearer });
                // Status 0 with an Error is how a lost connection is reported, before any path is
                // looked at.
                if (Down) return new TransportAnswer { Status = 0, Error = "연결 끊김(자가 점검)" };
                switch (path)
                {
                    case "/api/pc/diagnosis":
                        if (DiagnosisExpired)
                            return new TransportAnswer { Status = 401, Body =
                                "{\"error\":\"연결이 끝났습니다(자가 점검)\"}" };
                        return new TransportAnswer { Status = 200, Body = FirstAnswer() };
                    case "/api/pair":
                        return new TransportAnswer { Status = 200, Body =
                            "{\"token\":\"selftest-token\",\"shopName\":\"예시 수리점\",\"customerName\":\"" + CustomerName
                            + "\",\"techName\":\"" + TechName + "\"}" };
                    case "/api/upload/scan":
                        // A plain substring test on the body, so any scan JSON containing the
                        // refused Id is refused.
                        if (json.IndexOf(RefusedScanId, StringComparison.Ordinal) >= 0)
                            return new TransportAnswer { Status = 400, Body =
                                "{\"error\":\"보낸 점검 결과의 형식이 맞지 않아 받지 못했습니다(자가 점검)\"}" };
                        // 받아들였다는 답 + 「같은 PC」 판정 — 지난번 방문과 다른 고객 수를 싣는다
                        return new TransportAnswer { Status = 200,
                            Body = "{\"scanId\":1,\"match\":\"same\",\"reasons\":[]," +
                                "\"lastVisit\":{\"at\":\"2026-10-30T14:30:05+09:00\",\"summary\":\"" + LastDid + "\"}," +
                                "\"otherCustomerCount\":" + OtherCustomers + ",\"otherCustomers\":[" +
                                (OtherCustomers > 0 ? "\"" + OtherName + "\"" : "") +
                                "]}" };
                    case "/api/upload/fix-report":
                        return new TransportAnswer { Status = 200, Body = "{\"ok\":true}" };
                }
                return new TransportAnswer { Status = 404, Body = "{\"error\":\"없는 길\"}" };
            }

            public sealed class Call
            {
                public string Path;
                public string Json;
                public string Bearer;
            }
        }

        /// <summary>늘 같은 숫자를 주는 성능 소스 — 가장 많이 쓴 프로그램은 HotName.</summary>
        private sealed class FixedPerfSource : IPerfSource
        {
            /// <summary>
            /// The heavy process takes 0.8 of the fixed CPU figure (72 at 90, 8 at 10) and a light
            /// process 1%; memory and disk stay at 40 and 5.
            /// </summary>
            public const string HotName = "예시무거운프로그램";
            private readonly double _cpu;
            public FixedPerfSource(double cpu) { _cpu = cpu; }
            public PerfSample Sample()
            {
                return new PerfSample
                {
                    CpuPct = _cpu, MemPct = 40, DiskBusyPct = 5,
                    Procs = { (HotName, _cpu * 0.8, 500, 100), ("예시가벼운프로그램", 1, 50, 10) }
                };
            }
        }

        // ── 인터넷 설정 변조 판정(TamperJudge) 시험용 가짜 PC — 화면이 모아 들이는 것과 같은
        //   네 갈래(DNS 설정 · hosts · 프록시 · 브라우저 정책)를 MemoryOps 에 심는다 ──

        private sealed class TamperWorld
        {
            /// <summary>
            /// Adapter Id that DNS rows are keyed by ("dns:" + Nic); the clean and manual checks
            /// reuse it.
            /// </summary>
            public const string Nic = "{0E0E0E0E-1111-2222-3333-444444444444}";
            /// <summary>
            /// SID returned to Fixers.Adware, so per-user fixers in the tamper test address a fixed
            /// profile.
            /// </summary>
            public const string Sid = "S-1-5-21-1-2-3-1001";
            private const string Chrome = @"SOFTWARE\Policies\Google\Chrome";
            public MemoryOps Ops;

            public static TamperWorld Make()
            {
                // The adapter is set to DHCP yet holds a static server list, the case the judge
                // treats as changed DNS and may reset.
                var ops = new MemoryOps();
                ops.Adapters.Add(new AdapterDns
                {
                    Id = Nic, Name = "예시 랜카드", Dhcp = true, StaticServers = new List<string> { "45.77.1.2" }
                });
                // Hosts keeps the localhost line and adds one mapping a portal host name to
                // another address, which must be Danger with hosts-clean.
                ops.Hosts = HostsFile.Encode("127.0.0.1 localhost\r\n45.12.3.4 www.naver.com\r\n");
                // ProxyEnable is a DWORD 1 with a local proxy server string, and the Chrome policy
                // sets a homepage under HKLM.
                ops.RegistryDwords[MemoryOps.RegKey("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyEnable", false)] = 1;
                ops.Registry[MemoryOps.RegKey("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyServer", false)] = "127.0.0.1:9999";
                ops.Registry[MemoryOps.RegKey("HKLM", Chrome, "HomepageLocation", false)] = "http://start.example.com";
                return new TamperWorld { Ops = ops };
            }

            /// <summary>화면과 같은 모으기 — 읽기 전용 메서드만 고른다.</summary>
            public TamperInputs Inputs()
            {
                // The policy is added only when the homepage value exists, so after policy-remove
                // deletes it Inputs reports no policies and the rejudge can come back empty.
                var policy = new BrowserPolicy { Browser = "크롬", Hive = "HKLM" };
                string home = Ops.GetRegistryString("HKLM", Chrome, "HomepageLocation", false);
                if (home != null) policy.Values["HomepageLocation"] = home;
                // Uses only read methods on MemoryOps, so building inputs never changes the state
                // Snapshot compares.
                return new TamperInputs
                {
                    Adapters = Ops.ListAdapterDns(),
                    Hosts = Ops.ReadHostsFile(),
                    Proxy = new ProxySetting
                    {
                        Enabled = Ops.GetRegistryDword(
                            "HKCU", @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyEnable", false) == 1,
                        Server = Ops.GetRegistryString("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyServer", false),
                        AutoConfigUrl = Ops.GetRegistryString("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", "AutoConfigURL", false)
                    },
                    Policies = policy.Values.Count > 0 ? new List<BrowserPolicy> { policy } : new List<BrowserPolicy>()
                };
            }

            /// <summary>
            /// Joins static DNS servers, hosts text, string registry values and DWORD values, each
            /// sorted by key, so fix-then-undo must restore all four tamper areas to the same text.
            /// </summary>
            public string Snapshot()
            {
                return String.Join("|", Ops.Adapters.Select(a => String.Join(",", a.StaticServers)))
                    + "#" + HostsFile.Decode(Ops.Hosts)
                    + "#" + String.Join(";", Ops.Registry.OrderBy(k => k.Key, StringComparer.Ordinal)
                        .Select(k => k.Key + "=" + k.Value))
                    + "#" + String.Join(";", Ops.RegistryDwords.OrderBy(k => k.Key, StringComparer.Ordinal)
                        .Select(k => k.Key + "=" + k.Value));
            }
        }

        /// <summary>검사표 — 통과 / 실패를 한 줄씩 남긴다.</summary>
        private sealed class Checks
        {
            /// <summary>
            /// Counted apart from the lines, so Fail calls from Run's catch are included in the
            /// total.
            /// </summary>
            private int _failures;

            /// <summary>
            /// A null result means pass. Any exception from the test becomes a failure line with
            /// its type name and flattened message, so the remaining checks still run.
            /// </summary>
            public void Check(string what, Func<string> test)
            {
                string failure;
                try { failure = test(); }
                catch (Exception ex) { failure = "예외 " + ex.GetType().Name + ": " + OneLine(ex.Message); }
                if (failure == null) _lines.Add("통과 — " + what);
                else { _failures++; _lines.Add("실패 — " + what + " (" + OneLine(failure) + ")"); }
            }

            /// <summary>
            /// Adds a failure line for an exception caught outside any check.
            /// </summary>
            public void Fail(string what, Exception ex)
            {
                _failures++;
                _lines.Add("실패 — " + what + " (예외 " + ex.GetType().Name + ": " + OneLine(ex.Message) + ")");
            }

            /// <summary>검사표 끝에 합계 줄을 붙여 결과 파일(UTF-8 BOM)로 쓴다. 돌려주는 값은 실패 수,
            /// 결과 파일을 쓰지 못하면 실패 수 + 1.</summary>
            public int Finish(string outPath)
            {
                // Passes are counted from the "통과 — " line prefix, failures from the counter. If
                // the folder is missing or writing throws, the result is failures + 1, so a run
                // with no failures still returns non-zero; a missing-folder example: 0 failures
                // returns 1.
                string summary = "합계 — 통과 " + _lines.Count(l => l.StartsWith("통과 — ", StringComparison.Ordinal))
                                 + "줄, 실패 " + _failures + "줄";
                try
                {
                    string full = Path.GetFullPath(outPath);
                    string dir = Path.GetDirectoryName(full);
                    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return _failures + 1;
                    var all = new List<string>(_lines) { summary };
                    File.WriteAllText(full, string.Join("\r\n", all) + "\r\n", new UTF8Encoding(true));
                }
                catch (Exception) { return _failures + 1; }
                return _failures;
            }

            /// <summary>
            /// One line per check in the order run; the summary is appended only in the copy
            /// written by Finish.
            /// </summary>
            private readonly List<string> _lines = new List<string>();
        }
    }
}
