using System;
using System.Text.RegularExpressions;

namespace PCSolver.Core
{
    /// <summary>프린터 포트 이름 규칙.</summary>
    public static class PrinterRules
    {
        private static readonly Regex UsbPort = new Regex(@"^USB\d{3}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>윈도우가 USB 프린터에 붙이는 포트 이름(USB001 …)인지.</summary>
        public static bool IsUsbName(string port)
        {
            return port != null && UsbPort.IsMatch(port.Trim());
        }

        /// <summary>두 포트 이름이 같은 자리인지(앞뒤 공백과 대소문자는 무시).</summary>
        public static bool Same(string a, string b)
        {
            return a != null && b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>인쇄 대기 문서 하나가 멈춘 것인지.</summary>
    public static class PrintJobRules
    {
        /// <summary>Older than this, a job still in the queue counts as stuck.</summary>
        public static readonly TimeSpan StuckAfter = TimeSpan.FromMinutes(10);

        // JOB_STATUS_PAUSED | ERROR | OFFLINE | PAPEROUT | BLOCKED_DEVQ | USER_INTERVENTION
        private const int TroubleBits = 0x1 | 0x2 | 0x20 | 0x40 | 0x200 | 0x400;
        // JOB_STATUS_PRINTED | DELETED | COMPLETE: finished jobs that only wait to leave the list
        private const int DoneBits = 0x80 | 0x100 | 0x1000;

        public static bool IsStuck(int status, DateTime submittedUtc, DateTime nowUtc)
        {
            if ((status & DoneBits) != 0) return false;
            if ((status & TroubleBits) != 0) return true;
            return nowUtc - submittedUtc > StuckAfter;
        }
    }
}
