/*
 * Runs a scan and a performance measurement without UI and writes the combined result as indented
 * JSON to the given path. It returns 0 on success and 1 on any failure, logging either outcome.
 */
using System;
using System.IO;
using System.Threading;
using PCSolver.Core;
using PCSolver.Core.Win;

namespace PCSolver
{
    /// 점검 결과를 지정한 파일로 쓰고 끝난다. UI를 띄우지 않는다.
    public static class ReportCommand
    {
        /// 끝나면 exit code(0=결과를 씀, 1=실패). 실패도 기록에 남긴다.
        public static int Run(string outputPath, bool isAdmin)
        {
            try
            {
                string full = Path.GetFullPath(outputPath);
                string dir = Path.GetDirectoryName(full);
                // The target folder must already exist; it is not created, and nothing is written.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    Log.Write("--report", "실패: 결과를 쓸 폴더가 없어 아무것도 쓰지 않았습니다");
                    return 1;
                }
                // Started before Scan.Run and waited on only afterward, so the measurement does
                // not have to wait for the scan to finish first.
                var perf = PerfRun.Start(new WmiPerfSource(), PerfSampler.DefaultDuration,
                                         PerfSampler.DefaultInterval, null, null);
                ScanResult r = Scan.Run(ScanSteps.Default(), null, CancellationToken.None, isAdmin);
                PerfJudge.Attach(r, perf.Measure.GetAwaiter().GetResult());
                Json.WriteFile(full, r, true);
                Log.Write("--report", "점검 결과를 파일로 썼습니다 (찾은 것 " + r.Findings.Count
                          + "개, 못 살핀 것 " + r.CollectorErrors.Count + "개)");
                return 0;
            }
            catch (Exception ex) { Log.Write("--report", "실패: " + ex); return 1; }
        }
    }
}
