using System;
using System.Collections.Generic;
using System.Linq;
using PCSolver.Core.Parse;
using PCSolver.Core.Win;

namespace PCSolver.Core.Collect
{
    /// <summary>
    /// 프린터 목록과 각 프린터의 인쇄 대기 문서, 그중 멈춘 문서 수를 읽는다.
    ///
    /// 전부 읽기 전용이다 - PC의 어떤 설정도 바꾸지 않고, 아무것도 끄지 않는다.
    /// </summary>
    public sealed class PrinterListStep : ICollectStep
    {
        public string Name { get { return "프린터 목록"; } }

        public void Run(ScanContext ctx)
        {
            // A failure or timeout listing the printers fails the whole step. A failure reading
            // the default printer below is only logged.
            var rows = Bounded.Run(SpoolerRead.EnumeratePrinters, TimeSpan.FromSeconds(30), ctx.Cancel);

            string def = null;
            try { def = Bounded.Run(SpoolerRead.DefaultPrinterName, TimeSpan.FromSeconds(10), ctx.Cancel); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Log.Write("점검 - 프린터 목록", "기본 프린터를 읽지 못함: " + ex.Message); }

            var now = DateTime.UtcNow;
            var result = new List<PrinterInfo>();
            int failed = 0, unchecked_ = 0;
            // 멈춘 스풀러는 한 번 확인에 15초씩 걸리니, 한 대가 시간을 다 쓰면 나머지는 확인하지 않고 지나간다.
            bool spoolerStuck = false;
            foreach (var r in rows)
            {
                ctx.Cancel.ThrowIfCancellationRequested();
                var p = new PrinterInfo
                {
                    Name = r.Name,
                    Driver = r.Driver,
                    Port = r.Port,
                    IsDefault = def != null && string.Equals(def, r.Name, StringComparison.OrdinalIgnoreCase),
                    IsShared = r.IsShared,
                    ShareName = string.IsNullOrWhiteSpace(r.ShareName) ? null : r.ShareName,
                    Jobs = (int)Math.Min(r.JobCount, int.MaxValue),
                };
                if (r.JobCount > 0)
                {
                    // 네트워크로 연결한 프린터의 대기열은 서버 쪽 목록이라 열어 보지 않는다.
                    if (r.IsNetworkConnection)
                    {
                        unchecked_++;
                        // -1 in StuckJobs means unknown, as opposed to 0 stuck. Totals below add
                        // only values above 0, so -1 never lowers a sum.
                        p.StuckJobs = -1;
                    }
                    else if (spoolerStuck)
                    {
                        // 스풀러가 한 번 시간을 넘겼으면 더 확인하지 않는다.
                        failed++;
                        p.StuckJobs = -1;
                    }
                    else
                    {
                        try
                        {
                            var name = r.Name;
                            // The name is copied into a local so the lambda passed to the worker
                            // thread captures this printer's name.
                            var jobs = Bounded.Run(() => SpoolerRead.EnumerateJobs(name), TimeSpan.FromSeconds(15), ctx.Cancel);
                            // 개수는 실제 문서 목록에서 센다.
                            p.Jobs = jobs.Count;
                            // Every job is judged against one timestamp taken before the loop, so
                            // all printers use the same cut-off.
                            p.StuckJobs = jobs.Count(j => PrintJobRules.IsStuck(j.Status, j.SubmittedUtc, now));
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            failed++;
                            p.StuckJobs = -1;
                            // Only a timeout marks the spooler as stuck. Other errors leave the
                            // remaining printers to be checked.
                            if (ex is TimeoutException) spoolerStuck = true;
                            Log.Write("점검 - 프린터 목록", "문서 목록을 읽지 못함: " + ex.Message);
                        }
                    }
                }
                result.Add(p);
            }

            ctx.Printer.Printers = result;
            Log.Write("점검 - 프린터 목록", "프린터 " + result.Count + "대, 인쇄 대기 문서 " + result.Sum(x => x.Jobs) + "건 중 멈춘 것 "
                + result.Where(x => x.StuckJobs > 0).Sum(x => x.StuckJobs) + "건 (문서를 못 읽은 프린터 " + failed
                + "대 · 네트워크 연결이라 열어 보지 않은 프린터 " + unchecked_ + "대는 멈춘 문서를 모름)");

            // "멈춘 문서 0건"은 결과인데, "멈춘 문서가 있는지 모름"은 결과가 아니다 - 점검 항목은 실패로 남긴다.
            if (failed > 0)
                throw new InvalidOperationException("인쇄 대기 문서를 읽지 못한 프린터 " + failed + "대");
        }
    }

    /// <summary>지금 꽂혀 있는 USB 프린터 포트 목록을 읽는다.</summary>
    public sealed class UsbPortStep : ICollectStep
    {
        public string Name { get { return "USB 프린터 연결"; } }

        public void Run(ScanContext ctx)
        {
            try
            {
                // Both success and failure set PresentUsbPorts, so the value from an earlier scan
                // never survives.
                var ports = Bounded.Run(UsbPrintPorts.Present, TimeSpan.FromSeconds(20), ctx.Cancel);
                ctx.Printer.PresentUsbPorts = ports;
                Log.Write("점검 - USB 프린터 연결", "꽂힌 USB 프린터 " + ports.Count + "대");
            }
            catch (Exception)
            {
                // 못 읽은 것(null)과 0대를 가른다.
                ctx.Printer.PresentUsbPorts = null;
                // The exception is rethrown after the null is set, so the step still shows as
                // failed, including on cancellation.
                throw;
            }
        }
    }

    /// <summary>인쇄 스풀러 서비스(Spooler)가 도는가.</summary>
    public sealed class SpoolerStep : ICollectStep
    {
        public string Name { get { return "인쇄 서비스"; } }

        public void Run(ScanContext ctx)
        {
            // The status is read once and the service is only queried, never started or stopped.
            // The service name must be exactly "Spooler".
            using (var sc = new System.ServiceProcess.ServiceController("Spooler"))
            {
                var status = sc.Status;
                // StartPending/ContinuePending도 "돌고 있음"으로 본다.
                ctx.Printer.SpoolerRunning = status == System.ServiceProcess.ServiceControllerStatus.Running
                    || status == System.ServiceProcess.ServiceControllerStatus.StartPending
                    || status == System.ServiceProcess.ServiceControllerStatus.ContinuePending;
                Log.Write("점검 - 인쇄 서비스", ctx.Printer.SpoolerRunning == true ? "돌고 있음" : "멈춰 있음 (" + status + ")");
            }
        }
    }

    /// <summary>
    /// 장치 관리자의 오류 장치 중 프린터·USB 분류만 뽑는다.
    ///
    /// ConfigManagerErrorCode=22(사용 중지)는 오류가 아니라 사용자가 끄라고 한 것이므로 빼고 센다.
    /// Present=False는 지금 꽂혀 있지도 않은 것이므로 뺀다.
    /// </summary>
    public sealed class ProblemDeviceStep : ICollectStep
    {
        private const long DisabledByUser = 22;
        private static readonly string[] Classes = { "Printer", "USB", "PrintQueue" };

        public string Name { get { return "장치 관리자 오류"; } }

        public void Run(ScanContext ctx)
        {
            var specs = new List<string>();
            const string query = "SELECT Name, PNPClass, PNPDeviceID, ConfigManagerErrorCode, Present FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0";
            foreach (var r in Wmi.Query(query, ctx.Cancel))
            {
                string cls = Wmi.Str(r, "PNPClass");
                // The class is compared case-insensitively, and a device with no class is skipped.
                if (cls == null || !Classes.Contains(cls, StringComparer.OrdinalIgnoreCase)) continue;
                if (Wmi.Long(r, "ConfigManagerErrorCode") == DisabledByUser) continue;

                object present;
                // Only an explicit false excludes a device. A missing or non-bool Present keeps
                // it.
                if (r.TryGetValue("Present", out present) && present is bool && !(bool)present) continue;

                // 이름에 든 파이프는 칸 구분자와 섞이니 공백으로 바꾼다.
                var name = (Wmi.Str(r, "Name") ?? "").Replace("|", " ").Trim();
                if (name.Length == 0) name = "이름 없는 장치";

                // 장치 ID를 이름 뒤에 함께 넘긴다.
                var pnp = (Wmi.Str(r, "PNPDeviceID") ?? "").Replace("|", " ").Trim();
                // Each entry is "name|deviceId", or just the name when there is no ID. Pipes were
                // removed from both parts above, so the first '|' always splits them.
                specs.Add(pnp.Length > 0 ? name + "|" + pnp : name);
            }
            ctx.Printer.ProblemDevices = specs;
            Log.Write("점검 - 장치 관리자 오류", "오류 표시된 프린터·USB 장치 " + specs.Count + "개");
        }
    }
}
