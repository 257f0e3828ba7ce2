using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace PCSolver.Core.Win
{
    /// <summary>
    /// 인쇄 스풀러 읽기(winspool) — 프린터 목록 · 기본 프린터 · 인쇄 대기 문서. 아무것도 바꾸지 않는다.
    /// 실패하면 Win32Exception 을 던진다(부르는 쪽이 Bounded.Run 으로 시간을 묶고 오류를 적는다).
    /// </summary>
    internal static class SpoolerRead
    {
        public sealed class PrinterRow
        {
            public string Name;
            public string Driver;
            public string Port;
            public string ShareName;
            public bool IsShared;
            /// <summary>다른 PC 의 프린터에 연결한 것(\\서버\프린터).</summary>
            public bool IsNetworkConnection;
            public uint JobCount;
        }

        public sealed class JobRow
        {
            public int Status;
            public DateTime SubmittedUtc;
        }

        private const int ErrorFileNotFound = 2;
        private const uint MaxJobs = 1000;

        public static List<PrinterRow> EnumeratePrinters()
        {
            var rows = new List<PrinterRow>();
            uint needed, returned;
            const uint flags = Winspool.EnumLocal | Winspool.EnumConnections;
            if (!Winspool.EnumPrinters(flags, null, 2, IntPtr.Zero, 0, out needed, out returned)
                && Marshal.GetLastWin32Error() != Winspool.ErrorInsufficientBuffer)
                throw new Win32Exception();
            if (needed == 0) return rows;
            IntPtr buf = Marshal.AllocHGlobal((int)needed);
            try
            {
                if (!Winspool.EnumPrinters(flags, null, 2, buf, needed, out needed, out returned)) throw new Win32Exception();
                int size = Marshal.SizeOf(typeof(Winspool.PRINTER_INFO_2));
                for (int i = 0; i < returned; i++)
                {
                    // The strings point into buf, so they are copied out before it is freed.
                    var p = (Winspool.PRINTER_INFO_2)Marshal.PtrToStructure(buf + i * size, typeof(Winspool.PRINTER_INFO_2));
                    rows.Add(new PrinterRow
                    {
                        Name = Winspool.Str(p.pPrinterName),
                        Driver = Winspool.Str(p.pDriverName),
                        Port = Winspool.Str(p.pPortName),
                        ShareName = Winspool.Str(p.pShareName),
                        IsShared = (p.Attributes & Winspool.AttributeShared) != 0,
                        IsNetworkConnection = (p.Attributes & Winspool.AttributeNetwork) != 0,
                        JobCount = p.cJobs,
                    });
                }
                return rows;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        /// <summary>기본 프린터 이름. 정해 둔 것이 없으면 null.</summary>
        public static string DefaultPrinterName()
        {
            int size = 0;
            if (Winspool.GetDefaultPrinter(null, ref size)) return null;
            int err = Marshal.GetLastWin32Error();
            if (err == ErrorFileNotFound) return null;
            var sb = new StringBuilder(size);
            if (!Winspool.GetDefaultPrinter(sb, ref size)) throw new Win32Exception();
            return sb.ToString();
        }

        public static List<JobRow> EnumerateJobs(string printer)
        {
            IntPtr h;
            if (!Winspool.OpenPrinter(printer, out h, IntPtr.Zero)) throw new Win32Exception();
            try
            {
                uint needed, returned;
                if (!Winspool.EnumJobs(h, 0, MaxJobs, 1, IntPtr.Zero, 0, out needed, out returned)
                    && Marshal.GetLastWin32Error() != Winspool.ErrorInsufficientBuffer)
                    throw new Win32Exception();
                var jobs = new List<JobRow>();
                // Zero bytes needed means an empty queue.
                if (needed == 0) return jobs;
                IntPtr buf = Marshal.AllocHGlobal((int)needed);
                try
                {
                    if (!Winspool.EnumJobs(h, 0, MaxJobs, 1, buf, needed, out needed, out returned)) throw new Win32Exception();
                    int size = Marshal.SizeOf(typeof(Winspool.JOB_INFO_1));
                    for (int i = 0; i < returned; i++)
                    {
                        var j = (Winspool.JOB_INFO_1)Marshal.PtrToStructure(buf + i * size, typeof(Winspool.JOB_INFO_1));
                        jobs.Add(new JobRow { Status = (int)j.Status, SubmittedUtc = Utc(j.Submitted) });
                    }
                    return jobs;
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            finally { Winspool.ClosePrinter(h); }
        }

        /// <summary>JOB_INFO_1.Submitted 는 UTC 의 SYSTEMTIME. 날짜가 아니면 지금으로 둔다(오래 멈춘 것으로 세지 않는다).</summary>
        private static DateTime Utc(Winspool.SYSTEMTIME t)
        {
            try { return new DateTime(t.wYear, t.wMonth, t.wDay, t.wHour, t.wMinute, t.wSecond, t.wMilliseconds, DateTimeKind.Utc); }
            catch (ArgumentOutOfRangeException) { return DateTime.UtcNow; }
        }
    }

    /// <summary>winspool.drv 선언.</summary>
    internal static class Winspool
    {
        public const uint EnumLocal = 0x2, EnumConnections = 0x4;
        public const uint AttributeShared = 0x8, AttributeNetwork = 0x10;
        public const uint PrinterAllAccess = 0x000F000C;
        public const int ErrorInsufficientBuffer = 122;

        [StructLayout(LayoutKind.Sequential)]
        public struct PRINTER_INFO_2
        {
            public IntPtr pServerName, pPrinterName, pShareName, pPortName, pDriverName, pComment, pLocation,
                pDevMode, pSepFile, pPrintProcessor, pDatatype, pParameters, pSecurityDescriptor;
            public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PRINTER_INFO_4
        {
            public IntPtr pPrinterName, pServerName;
            public uint Attributes;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEMTIME
        {
            public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct JOB_INFO_1
        {
            public uint JobId;
            public IntPtr pPrinterName, pMachineName, pUserName, pDocument, pDatatype, pStatus;
            public uint Status, Priority, Position, TotalPages, PagesPrinted;
            public SYSTEMTIME Submitted;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PRINTER_DEFAULTS
        {
            public IntPtr pDatatype, pDevMode;
            public uint DesiredAccess;
        }

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool EnumPrinters(uint flags, string name, uint level, IntPtr buf, uint size, out uint needed, out uint returned);

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool GetDefaultPrinter(StringBuilder buffer, ref int size);

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool OpenPrinter(string name, out IntPtr printer, ref PRINTER_DEFAULTS defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool ClosePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool EnumJobs(IntPtr printer, uint firstJob, uint count, uint level, IntPtr buf, uint size, out uint needed, out uint returned);

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool GetPrinter(IntPtr printer, uint level, IntPtr buf, uint size, out uint needed);

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool SetPrinter(IntPtr printer, uint level, IntPtr buf, uint command);

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr AddPrinter(string server, uint level, ref PRINTER_INFO_2 info);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool DeletePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool DeletePrinterConnection(string name);

        public static string Str(IntPtr p) { return p == IntPtr.Zero ? null : Marshal.PtrToStringUni(p); }
    }
}
