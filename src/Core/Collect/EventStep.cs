using System;
using System.Diagnostics;
using System.IO;
using PCSolver.Core.Parse;

namespace PCSolver.Core.Collect
{
    /// <summary>
    /// 오류 기록 — System 로그의 최근 30일 블루스크린(BugCheck 1001)과 갑자기 꺼진 기록(Kernel-Power 41).
    /// 두 가지를 따로 읽어, 하나를 못 읽어도 다른 하나는 남긴다.
    /// </summary>
    public sealed class EventStep : ICollectStep
    {
        internal const string BugCheckQuery = "*[System[Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and (EventID=1001) and TimeCreated[timediff(@SystemTime) <= 2592000000]]]";
        internal const string PowerQuery = "*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and (EventID=41) and TimeCreated[timediff(@SystemTime) <= 2592000000]]]";

        public string Name => "오류 기록";

        public void Run(ScanContext ctx)
        {
            Exception failed = null;
            string what = null;
            try
            {
                // Every event is counted, parsed or not and past the cap too, so BugChecks30d is
                // the whole 30-day count and the records are the ones that could be read.
                int seen;
                var bugs = CrashLogReader.Read("System", BugCheckQuery,
                    (r, at) => CrashRecords.ParseBugCheck(at, CrashLogReader.FirstText(r)), ctx.Cancel, true, out seen);
                ctx.Health.BugCheckRecords = bugs;
                ctx.Health.BugChecks30d = seen;
                ctx.Health.BugChecksCapped = CrashLogReader.HitCap(seen);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException)) { failed = ex; what = "블루스크린 기록"; }

            try
            {
                int seen;
                var losses = CrashLogReader.Read("System", PowerQuery,
                    (r, at) => CrashRecords.ParseKernelPower41(at, CrashLogReader.Values(r)), ctx.Cancel, false, out seen);
                ctx.Health.PowerLosses = losses;
                ctx.Health.PowerLossesCapped = CrashLogReader.HitCap(seen);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException)) { failed = failed ?? ex; what = what == null ? "꺼짐 기록" : what + " · 꺼짐 기록"; }

            var h = ctx.Health;
            Log.Write("점검 - " + Name, "블루스크린 " + (h.BugCheckRecords == null ? "못 읽음" : h.BugChecks30d + "건 (읽은 것 " + h.BugCheckRecords.Count + "건)")
                + ", 갑자기 꺼짐 " + (h.PowerLosses == null ? "못 읽음" : h.PowerLosses.Count + "건") + " (최근 30일)");
            if (failed != null) throw new InvalidOperationException(what + "을 읽지 못함: " + failed.Message, failed);
        }
    }

    /// <summary>프로그램 오류 기록 — Application 로그의 최근 30일 비정상 종료(Application Error 1000) · 응답 없음(Application Hang 1002).</summary>
    public sealed class AppFailStep : ICollectStep
    {
        internal const string Query = "*[System[Provider[@Name='Application Error' or @Name='Application Hang'] and (EventID=1000 or EventID=1002) and TimeCreated[timediff(@SystemTime) <= 2592000000]]]";

        public string Name => "프로그램 오류 기록";

        public void Run(ScanContext ctx)
        {
            int seen;
            var records = CrashLogReader.Read("Application", Query,
                (r, at) => r.Id == 1002
                    ? CrashRecords.ParseAppHang(at, CrashLogReader.Values(r))
                    : CrashRecords.ParseAppError(at, CrashLogReader.Values(r)),
                ctx.Cancel, false, out seen);
            ctx.Health.AppFails = records;
            ctx.Health.AppFailsCapped = CrashLogReader.HitCap(seen);
            // The details name the program file's maker and version, read from the file itself.
            ctx.Result.AppFailDetails = AppFailDetailBuilder.Build(records, FactsOf);
            Log.Write("점검 - " + Name, "오류 " + records.Count + "건" + (ctx.Health.AppFailsCapped ? " (읽는 한도에 닿음)" : "")
                + ", 되풀이한 프로그램 " + ctx.Result.AppFailDetails.Count + "개 (최근 30일)");
        }

        /// <summary>실행 파일의 회사 · 제품 · 버전 · 고친 날짜. 파일이 없으면 null.</summary>
        internal static FileFacts FactsOf(string path)
        {
            if (!File.Exists(path)) return null;
            var v = FileVersionInfo.GetVersionInfo(path);
            return new FileFacts
            {
                Company = v.CompanyName, Product = v.ProductName, FileVersion = v.FileVersion,
                WrittenUtc = File.GetLastWriteTimeUtc(path),
            };
        }
    }

    /// <summary>하드웨어 오류 기록 — System 로그의 최근 30일 WHEA-Logger 17 · 18 · 19 · 20 · 41 · 47.</summary>
    public sealed class HardwareErrorStep : ICollectStep
    {
        internal const string Query = "*[System[Provider[@Name='Microsoft-Windows-WHEA-Logger'] and (EventID=17 or EventID=18 or EventID=19 or EventID=20 or EventID=41 or EventID=47) and TimeCreated[timediff(@SystemTime) <= 2592000000]]]";

        public string Name => "하드웨어 오류 기록";

        public void Run(ScanContext ctx)
        {
            int seen;
            var records = CrashLogReader.Read("System", Query,
                (r, at) => CrashRecords.ParseWhea(at, r.Id, CrashLogReader.Values(r)), ctx.Cancel, false, out seen);
            ctx.Health.HardwareErrors = records;
            ctx.Health.HardwareErrorsCapped = CrashLogReader.HitCap(seen);
            Log.Write("점검 - " + Name, "하드웨어 오류 " + records.Count + "건 (복구 안 된 것 " + records.FindAll(r => r.Fatal).Count + "건, 최근 30일)");
        }
    }
}
