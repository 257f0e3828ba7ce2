/*
 * End-to-end tests of pairing and uploading through HttpTransport against a StandInServer on a
 * loopback port. Each test gets a fresh server and a temp data folder: the constructor forces
 * non-elevated mode and points DataDir.Root there, Dispose restores both and deletes the folder,
 * and the DataDir collection keeps these tests from running in parallel with others that change
 * it. Scans and repair reports are saved into the pending folder, SendPending moves them to sent
 * or rejected, and the tests then read LatestAnswer, diagnoses and feedback from the same session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PCSolver.Core;
using PcServer;
using Xunit;

namespace PCSolver.Tests
{
    /// <summary>
    /// Jobs 5, 6, 7 and 11 through the real HttpTransport against the stand-in server on a free
    /// loopback port. DataDir (its pending folder) points at a temp folder while a test runs.
    /// </summary>
    [Collection("DataDir")]
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// Unique for each test instance, because xUnit creates one instance per test.
        /// </summary>
        readonly string _work = Path.Combine(Path.GetTempPath(), "pcsolver-server-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Saved so Dispose can restore the process-wide DataDir settings.
        /// </summary>
        readonly string _oldRoot = DataDir.Root;
        readonly bool? _oldElevated = DataDir.ElevatedOverride;
        readonly StandInServer _srv;

        public ServerTests()
        {
            // Not elevated, so the data folder is Root's.
            DataDir.ElevatedOverride = false;
            DataDir.Root = Path.Combine(_work, "data");
            _srv = new StandInServer(new StandInOptions
            {
                CustomerName = "예시 식당", TechName = "예시기사", ReportDir = Path.Combine(_work, "reports"),
            });
            // Started here so every test can use BaseUrl at once.
            _srv.Start();
        }

        public void Dispose()
        {
            _srv.Dispose();
            DataDir.Root = _oldRoot;
            DataDir.ElevatedOverride = _oldElevated;
            // Deletion errors are ignored so that a file still held open does not fail the test.
            try { Directory.Delete(_work, true); } catch (Exception) { }
        }

        /// <summary>
        /// The queue folder that both PendingStore and FixReportStore save into, under the temp
        /// data root.
        /// </summary>
        static string Pending => DataDir.Sub("pending");

        /// <summary>
        /// A session that finds its pending folder through the Pending lambda and is already paired
        /// with a fresh server code.
        /// </summary>
        PairSession Paired()
        {
            var s = new PairSession(new ServerClient(new HttpTransport(_srv.BaseUrl)), () => Pending);
            Assert.True(s.Connect(_srv.NewCode()).Ok);
            return s;
        }

        static ScanResult Scan(params Finding[] findings)
        {
            // Each call gets a new ScanId but the same MachineGuid, so every scan looks like the
            // same PC to the server.
            var r = new ScanResult { ScanId = Guid.NewGuid().ToString("N"), AtKst = Kst.Now(), AppVersion = "1" };
            r.Fingerprint.MachineGuid = "guid-of-this-pc";
            r.Findings.AddRange(findings);
            return r;
        }

        static Finding Row(string id, Severity s, string fixKind = null) =>
            new Finding { Id = id, Category = Category.Adware, Severity = s, Title = "줄 " + id, Detail = "근거 " + id, FixKind = fixKind };

        /// <summary>
        /// Saves an Ok run-entry-off report for one finding of the given scan and returns its file
        /// path.
        /// </summary>
        static string SaveFix(string scanId, string findingId) => FixReportStore.Save(new FixReport
        {
            ReportId = Guid.NewGuid().ToString(), ScanId = scanId, AtKst = Kst.Now(),
            Results = { new FixReportRow { FindingId = findingId, FixKind = "run-entry-off", Ok = true } },
        });

        [Fact]
        public void PairsWithAGoodCodeOnceAndRefusesOthers()
        {
            // Through localhost, which ServerAddress.Resolve takes as well as 127.0.0.1.
            var s = new PairSession(new ServerClient(new HttpTransport(_srv.BaseUrl.Replace("127.0.0.1", "localhost"))), () => Pending);
            string code = _srv.FirstCode;
            // The code is split by a dash after its third character and padded with spaces;
            // Connect is expected to accept it as the plain code.
            PairResult ok = s.Connect(" " + code.Substring(0, 3) + "-" + code.Substring(3) + " ");
            Assert.True(ok.Ok, ok.Error);
            Assert.True(s.IsPaired);
            Assert.Equal("고객: 예시 식당 (기사 예시기사)", ScreenState.CustomerLineFor(s.Pair));

            // A used code and a wrong one are refused with the server's words; nothing is paired.
            foreach (string bad in new[] { code, code == "000000" ? "000001" : "000000" })
            {
                var other = new PairSession(new ServerClient(new HttpTransport(_srv.BaseUrl)), () => Pending);
                PairResult r = other.Connect(bad);
                Assert.False(r.Ok);
                Assert.Equal("번호가 맞지 않거나 이미 쓴 번호입니다 — 휴대폰에서 새 번호를 받아 주세요", r.Error);
                Assert.False(other.IsPaired);
            }
        }

        [Fact]
        public void UploadsSavedScansAndFixReportsAndKnowsTheSamePcFromAnEarlierPairing()
        {
            PairSession s = Paired();
            ScanResult first = Scan(Row("a", Severity.Danger, "run-entry-off"));
            string firstFile = PendingStore.Save(first);
            string fixFile = SaveFix(first.ScanId, "a");
            Assert.Single(PendingStore.List());

            UploadSummary sum = s.SendPending(CancellationToken.None, null);
            // Both the scan and its repair report are sent.
            Assert.Equal((2, 0), (sum.Sent, sum.Failed));
            Assert.True(File.Exists(Path.Combine(Pending, "sent", Path.GetFileName(firstFile))));
            Assert.True(File.Exists(Path.Combine(Pending, "sent", Path.GetFileName(fixFile))));
            // No json file is left waiting in Pending.
            Assert.Empty(Directory.GetFiles(Pending, "*.json"));
            Assert.Null(ScreenState.MatchLine(s.LatestAnswer));   // first visit of this PC
            Assert.True(s.WasSent(first.ScanId));

            // The recheck after the fix: the measurement rewrites its saved file while it waits, not
            // once it has gone; this pairing's own first scan is not its last visit.
            ScanResult second = Scan(Row("b", Severity.Caution));
            second.IsRecheck = true;
            string secondFile = PendingStore.Save(second);
            second.Findings.Add(Row("perf:cpu", Severity.Caution));
            // Overwrite succeeds while the file is still waiting; after the upload it returns
            // false and does not recreate the file.
            Assert.True(PendingStore.Overwrite(secondFile, second));
            Assert.Equal(2, Json.ReadFile<ScanResult>(secondFile).Findings.Count);
            Assert.Equal(1, s.SendPending(CancellationToken.None, null).Sent);
            Assert.False(PendingStore.Overwrite(secondFile, second));
            Assert.False(File.Exists(secondFile));
            Assert.Null(ScreenState.MatchLine(s.LatestAnswer));

            // Paired again for the same customer: the earlier pairing's scan sent again and a fix
            // report for its recheck are taken, and the next scan names that pairing as the last
            // visit, with the fixes on all its scans.
            Assert.True(s.Connect(_srv.NewCode()).Ok);
            PendingStore.Save(first);
            SaveFix(second.ScanId, "b");
            sum = s.SendPending(CancellationToken.None, null);
            // Resending the earlier scan is accepted, not rejected, and so is the report for the
            // recheck.
            Assert.Equal((2, 0, 0), (sum.Sent, sum.Rejected, sum.Failed));
            PendingStore.Save(Scan());
            Assert.Equal(1, s.SendPending(CancellationToken.None, null).Sent);
            // The line gives the recheck's time and counts two repairs across that pairing's
            // scans: a on the first scan and b on the recheck.
            Assert.Equal("같은 PC 확인됨 — " + UploadTexts.LastVisit(Kst.Format(second.AtKst), "고친 것 2건"),
                ScreenState.MatchLine(s.LatestAnswer));
        }

        [Fact]
        public void DiagnosisNamesAFindingOfTheUploadedScanAndEchoesFeedback()
        {
            PairSession s = Paired();
            var rows = new List<Finding> { Row("ok", Severity.Ok), Row("c", Severity.Caution), Row("run:x", Severity.Danger, "run-entry-off") };
            ScanResult scan = Scan(rows.ToArray());
            PendingStore.Save(scan);
            Assert.Equal(1, s.SendPending(CancellationToken.None, null).Sent);

            DiagnosisAnswer d = null;
            // The answer may only arrive on a later request, so up to five requests are made until
            // View.Answer is set.
            for (int i = 0; i < 5 && (d == null || d.View.Answer == null); i++)
            {
                d = s.AskDiagnosis(scan.ScanId);
                Assert.True(d.Ok, d.Error);
            }
            // An empty id set is passed; the top candidate is the Danger row, and its FixFinding
            // is the very instance from rows.
            AiPanelModel m = AiPanel.Build(d.View, rows, new HashSet<string>(), s.IsPaired);
            Assert.Same(rows[2], m.Candidates[0].FixFinding);   // most severe first, its [고치기]
            Assert.Equal("high", d.View.Answer.Confidence);   // a danger row among the findings

            AiFeedbackResult sent = s.SendAiFeedback(scan.ScanId, "other", "전원 케이블");
            Assert.True(sent.Ok, sent.Error);
            AiFeedback echoed = s.AskDiagnosis(scan.ScanId).View.Feedback;
            Assert.Equal("other", echoed.Choice);
            Assert.Equal("전원 케이블", echoed.OtherText);
            // Feedback sent from the PC is not recorded as coming from the phone.
            Assert.NotEqual("phone", echoed.Where);

            // Bad feedback comes back with the server's status and words.
            AiFeedbackResult bad = s.SendAiFeedback(scan.ScanId, 7, null);
            Assert.Equal((false, 400), (bad.Ok, bad.Status));
            Assert.False(string.IsNullOrEmpty(bad.Error));

            // A new pairing: the scan was sent, but not on this one.
            Assert.True(s.Connect(_srv.NewCode()).Ok);
            Assert.False(s.WasSent(scan.ScanId));
            Assert.True(s.WasSentEver(scan.ScanId));
            Assert.Null(s.LatestAnswer);
        }

        [Fact]
        public void ErrorReportWaitsInTheQueueUntilTheEndpointAnswers()
        {
            // A free port with nothing listening, so the first report cannot be delivered and
            // stays queued.
            int port = StandInServer.FreePort();
            string data = Path.Combine(_work, "reporter"), queue = Path.Combine(data, "error_reports");
            // The reporter takes its endpoint from this variable; it is cleared in finally so
            // later tests are unaffected.
            Environment.SetEnvironmentVariable("PGERR_ENDPOINT", "http://127.0.0.1:" + port + "/api/error-report");
            try
            {
                EvteFen.ErrorReporter.Init("PCSolver", "1", data);
                EvteFen.ErrorReporter.Report("오류", "시험", "멈춤", "");
                // Until polls every 100 ms, about ten seconds in all.
                Assert.True(Until(() => Directory.GetFiles(queue, "*.json").Length == 1), "not queued");

                using (var up = new StandInServer(new StandInOptions { Port = port, ReportDir = Path.Combine(_work, "got") }))
                {
                    up.Start();
                    EvteFen.ErrorReporter.Init("PCSolver", "1", data);   // the next start sends what waits
                    Assert.True(Until(() => up.ErrorReportCount == 1 && Directory.GetFiles(queue, "*.json").Length == 0), "not sent");
                    // The server stored one report file; its JSON carries the program name given
                    // to Init and the task given to Report.
                    string got = File.ReadAllText(Directory.GetFiles(up.ReportDir).Single());
                    Assert.Contains("\"program\":\"PCSolver\"", got);
                    Assert.Contains("\"task\":\"시험\"", got);
                }
            }
            finally { Environment.SetEnvironmentVariable("PGERR_ENDPOINT", null); }
        }

        [Fact]
        public void RefusedFilesGoAsideAndAnEndedPairingStopsTheRun()
        {
            PairSession s = Paired();
            // A fix report whose scan the server never got is refused for good (404 with error).
            string orphan = FixReportStore.Save(new FixReport { ReportId = "r1", ScanId = "never-sent", AtKst = Kst.Now() });
            PendingStore.Save(Scan());
            UploadSummary sum = s.SendPending(CancellationToken.None, null);
            Assert.Equal(new[] { 1, 1, 0 }, new[] { sum.Sent, sum.Rejected, sum.Failed });
            Assert.True(File.Exists(Path.Combine(Pending, "rejected", Path.GetFileName(orphan))));

            // 401: the first file fails, the run stops, both stay queued, the PC stays paired.
            _srv.EndPairings();
            PendingStore.Save(Scan());
            PendingStore.Save(Scan());
            sum = s.SendPending(CancellationToken.None, null);
            // Failed counts both files, including the one that was never tried.
            Assert.Equal(new[] { 0, 2, 0 }, new[] { sum.Sent, sum.Failed, sum.Rejected });
            Assert.Contains("연결이 끝났습니다", sum.FirstError);
            Assert.Equal(2, PendingStore.List().Count);
            Assert.True(s.IsPaired);
            // Other calls on the ended pairing also get 401.
            Assert.Equal(401, s.AskDiagnosis("any").Status);
        }

        [Fact]
        public void AdNamesComeFromTheServerWithoutShortOrSecurityNames()
        {
            Directory.CreateDirectory(_work);
            string names = Path.Combine(_work, "names.txt");
            // ab is too short and the third name is a security-module name, so only the first is
            // kept.
            File.WriteAllLines(names, new[] { "예시광고툴", "ab", "Veraport20" });
            using (var srv = new StandInServer(new StandInOptions { NamesFile = names }))
            {
                srv.Start();
                var ctx = new ScanContext();
                new PCSolver.Core.Collect.AdNamesStep(srv.BaseUrl).Run(ctx);
                Assert.Equal(new[] { "예시광고툴" }, ctx.Adware.ExtraDangerNames);
            }
            // No server: the step fails, so the scan reports it as not looked at.
            Assert.ThrowsAny<Exception>(() => new PCSolver.Core.Collect.AdNamesStep("http://127.0.0.1:" + StandInServer.FreePort()).Run(new ScanContext()));
        }

        /// <summary>
        /// A performance source that reports 90 % CPU and 40 % memory on every sample, with one
        /// named process listed.
        /// </summary>
        sealed class BusyPc : IPerfSource
        {
            public PerfSample Sample() => new PerfSample { CpuPct = 90, MemPct = 40, Procs = { ("예시무거운프로그램", 80, 100, 0) } };
        }

        [Fact]
        public async System.Threading.Tasks.Task SlownessMeasuredAfterTheScanRewritesTheWaitingScan()
        {
            var r = Scan();
            string path = PendingStore.Save(r);
            // A short measurement run over BusyPc; Measure completes with the summary that Attach
            // adds to the scan.
            var run = PerfRun.Start(new BusyPc(), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(1), null, _ => { });
            PerfJudge.Attach(r, await run.Measure);
            Assert.True(PendingStore.Overwrite(path, r));
            var saved = Json.Deserialize<ScanResult>(File.ReadAllText(path));
            Assert.Contains(saved.Findings, f => f.Id == "perf:cpu" && f.Title.Contains("예시무거운프로그램"));
            // The saved file holds the measured average, 90, since every sample reported that
            // value.
            Assert.Equal(90, saved.Perf.CpuAvgPct);

            // Once the scan has left the queue, the late result is not written back.
            Paired().SendPending(CancellationToken.None, null);
            Assert.False(PendingStore.Overwrite(path, r));
            Assert.False(File.Exists(path));
        }

        /// <summary>
        /// Calls done every 100 ms up to 100 times, then once more, giving a condition about ten
        /// seconds to become true.
        /// </summary>
        static bool Until(Func<bool> done)
        {
            for (int i = 0; i < 100; i++) { if (done()) return true; Thread.Sleep(100); }
            return done();
        }
    }
}
