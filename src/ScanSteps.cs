namespace PCSolver
{
    /// <summary>
    /// 점검 단계 순서(그대로 이 순서로 실행 = 화면 순서).
    /// 디스크 묶음(DRIVESPACE·SPACEUSE): 디스크 여유 + 무거운 항목·사람 사용자.
    /// </summary>
    public static class ScanSteps
    {
        /// <summary>
        /// Returns a fresh list on every call, in run order; the screen shows results in this same
        /// order, so reordering here reorders the display.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<Core.ICollectStep> Default()
        {
            System.Collections.Generic.List<Core.ICollectStep> steps =
                new System.Collections.Generic.List<Core.ICollectStep>
            {
                new Core.Collect.SystemInfoStep(),
                new Core.Collect.DriveSpaceStep(),
                new Core.Collect.SpaceUseStep(),
                new Core.Collect.UpdatesStep(),
                new Core.Collect.DiskHealthStep(),
                new Core.Collect.EventStep(),
                new Core.Collect.BackupStep(),
                new Core.Collect.AppFailStep(),
                new Core.Collect.HardwareErrorStep(),
                new Core.Collect.FingerprintStep(),
                new Core.Collect.StartupStep(),
                new Core.Collect.TaskStep(),
                new Core.Collect.ProgramStep(),
                new Core.Collect.RecentChangesStep(),
                new Core.Collect.BrowserStep(),
                new Core.Collect.AdNamesStep(App.ServerUrl),
                // 백신 탐지 이력.
                new Core.Collect.DefenderHistoryStep(),
                // 연결·장치 묶음 — tamper·dns는 하나의 TamperDnsStep로 한 번에 수집한다.
                new Core.Collect.ConnectionStep(),
                new Core.Collect.TamperDnsStep(),
                new Core.Collect.HostsStep(),
                new Core.Collect.ProxyStep(),
                new Core.Collect.BrowserPolicyStep(),
                new Core.Collect.PrinterListStep(),
                new Core.Collect.UsbPortStep(),
                new Core.Collect.SpoolerStep(),
                new Core.Collect.ProblemDeviceStep(),
                new Core.Collect.UsbHistoryStep(),
            };
            // DumpStep is only ever appended last, after every other step, and only when the
            // switch is on; the switch follows CrashFeatures.DumpDriverEnabled.
            if (DumpDriverSwitch()) steps.Add(new Core.Collect.DumpStep());
            return steps;
        }

        /// <summary>블루스크린 덤프(원인 드라이버) 단계를 넣을지 정한다.</summary>
        private static bool DumpDriverSwitch()
        {
            return Core.Judge.CrashFeatures.DumpDriverEnabled;
        }
    }
}
