/*
 * Wraps the Windows print spooler API and the service control manager for the rest of the program.
 * Printer calls list printers and their ports, read PRINTER_INFO_2 fields through WithInfo2,
 * change a port and read it back, and delete or add printers. Service calls stop, start and query
 * a service by name. Stop and start poll through WaitFor, which checks the shared static Cancel
 * token between polls. Lookup, DLL and entry-point errors turn into null or false, and only
 * cancellation escapes as an exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

namespace PCSolver.Core.Win
{
    /// <summary>
    /// 프린터 · 서비스 손대기(winspool · 서비스 관리자) — WinOps 가 ISystemOps 로 넘겨 준다.
    /// 못 하면 null · false 로 답하고 던지지 않는다. 다만 기다리는 도중 Cancel 이 켜지면 OperationCanceledException.
    /// </summary>
    internal static class Spooler
    {
        /// <summary>서비스 멈춤 · 시작을 기다리는 동안 보는 취소 신호(WinOps.Cancel 이 여기 둔다).</summary>
        public static CancellationToken Cancel { get; set; }

        /// <summary>
        /// How often WaitFor refreshes the status: a 30000 ms wait makes roughly 120 checks.
        /// </summary>
        private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Uses the two-call pattern: first ask for the buffer size, then fill the buffer.
        /// </summary>
        public static List<string> ListPrinters()
        {
            uint needed, returned;
            const uint flags = Winspool.EnumLocal | Winspool.EnumConnections;
            try
            {
                // The sizing call is expected to fail with insufficient buffer; any other error
                // means the list could not be read, so null is returned.
                if (!Winspool.EnumPrinters(flags, null, 4, IntPtr.Zero, 0, out needed, out returned)
                    && Marshal.GetLastWin32Error() != Winspool.ErrorInsufficientBuffer)
                    return null;
                var names = new List<string>();
                // No bytes needed means no printers, which gives an empty list, kept distinct from
                // null for a read failure.
                if (needed == 0) return names;
                IntPtr buf = Marshal.AllocHGlobal((int)needed);
                try
                {
                    // The buffer begins with the structures laid out back to back, and their
                    // string pointers point further into the same buffer, so names are copied out
                    // before it is freed.
                    if (!Winspool.EnumPrinters(flags, null, 4, buf, needed, out needed, out returned)) return null;
                    int size = Marshal.SizeOf(typeof(Winspool.PRINTER_INFO_4));
                    for (int i = 0; i < returned; i++)
                    {
                        // Steps through the array by structure size; returned is the count of
                        // structures.
                        var p = (Winspool.PRINTER_INFO_4)Marshal.PtrToStructure(buf + i * size, typeof(Winspool.PRINTER_INFO_4));
                        var name = Winspool.Str(p.pPrinterName);
                        if (!string.IsNullOrEmpty(name)) names.Add(name);
                    }
                    return names;
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { return null; }
        }

        /// <summary>프린터 이름 → 포트 이름.</summary>
        public static Dictionary<string, string> ListPrinterPorts()
        {
            try
            {
                // Keys ignore case, and a repeated name keeps the last port seen.
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in SpoolerRead.EnumeratePrinters())
                    if (!string.IsNullOrEmpty(r.Name)) map[r.Name] = r.Port;
                return map;
            }
            catch (Exception ex) when (ex is Win32Exception || ex is DllNotFoundException || ex is EntryPointNotFoundException) { return null; }
        }

        /// <summary>
        /// Each getter opens the printer with default access and gives null when it cannot be
        /// opened or read.
        /// </summary>
        public static string GetPrinterPort(string printer) => Field(printer, p => p.pPortName);
        public static string GetPrinterDriver(string printer) => Field(printer, p => p.pDriverName);
        public static string GetPrinterPrintProcessor(string printer) => Field(printer, p => p.pPrintProcessor);
        public static string GetPrinterDatatype(string printer) => Field(printer, p => p.pDatatype);

        /// <summary>프린터의 포트를 바꾸고, 다시 읽어 바뀐 것을 확인한다.</summary>
        public static bool SetPrinterPort(string printer, string port)
        {
            if (string.IsNullOrEmpty(printer) || string.IsNullOrEmpty(port)) return false;
            // The current level-2 info is read first, so every other field is written back as it
            // was and only the port changes.
            bool set = WithInfo2(printer, Winspool.PrinterAllAccess, (h, info) =>
            {
                IntPtr newPort = Marshal.StringToHGlobalUni(port);
                IntPtr block = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Winspool.PRINTER_INFO_2)));
                try
                {
                    info.pPortName = newPort;
                    // A null security descriptor leaves the printer's permissions as they are.
                    info.pSecurityDescriptor = IntPtr.Zero;
                    // The block is freshly allocated, so there is no old structure to release,
                    // hence false.
                    Marshal.StructureToPtr(info, block, false);
                    // Command 0 applies the level-2 structure without any pause or purge action.
                    return Winspool.SetPrinter(h, 2, block, 0);
                }
                finally
                {
                    // Both allocations are freed after SetPrinter returns, whether it succeeded or
                    // threw.
                    Marshal.FreeHGlobal(block);
                    Marshal.FreeHGlobal(newPort);
                }
            });
            // Success needs both the call and a re-read port that matches, so a spooler that
            // accepts the call but keeps the old port reports false.
            return set && PrinterRules.Same(GetPrinterPort(printer), port);
        }

        /// <summary>이 PC 의 프린터는 지우고, 연결한 프린터(\\서버\프린터)는 연결을 끊는다.</summary>
        public static bool DeletePrinterByName(string printer)
        {
            if (string.IsNullOrEmpty(printer)) return false;
            try
            {
                // A name starting with \\ is a connection, so the connection is removed and the
                // server's printer is left alone.
                if (printer.StartsWith(@"\\", StringComparison.Ordinal)) return Winspool.DeletePrinterConnection(printer);
                IntPtr h;
                var defaults = new Winspool.PRINTER_DEFAULTS { DesiredAccess = Winspool.PrinterAllAccess };
                // Deleting needs full access; a failed open gives false.
                if (!Winspool.OpenPrinter(printer, out h, ref defaults)) return false;
                // The handle is closed after DeletePrinter whether the delete worked or not.
                try { return Winspool.DeletePrinter(h); }
                finally { Winspool.ClosePrinter(h); }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { return false; }
        }

        /// <summary>같은 드라이버 · 포트로 프린터를 새로 만든다(지운 사본 되살리기). 인쇄 처리기 · 자료 형식이 없으면 윈도우 기본값.</summary>
        public static bool AddPrinterByName(string name, string driver, string port, string printProcessor, string datatype)
        {
            // Name, driver and port are required; the processor and data type fall back below.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(driver) || string.IsNullOrEmpty(port)) return false;
            var strings = new List<IntPtr>();
            // Every allocated string is recorded, so the finally block frees them all even when an
            // exception occurs partway through.
            Func<string, IntPtr> uni = s => { var p = Marshal.StringToHGlobalUni(s); strings.Add(p); return p; };
            try
            {
                var info = new Winspool.PRINTER_INFO_2
                {
                    pPrinterName = uni(name),
                    pDriverName = uni(driver),
                    pPortName = uni(port),
                    pPrintProcessor = uni(string.IsNullOrEmpty(printProcessor) ? "winprint" : printProcessor),
                    pDatatype = uni(string.IsNullOrEmpty(datatype) ? "RAW" : datatype),
                };
                // A null server means this PC; the handle only signals success and is closed at
                // once.
                IntPtr h = Winspool.AddPrinter(null, 2, ref info);
                if (h == IntPtr.Zero) return false;
                Winspool.ClosePrinter(h);
                return true;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { return false; }
            finally { foreach (var p in strings) Marshal.FreeHGlobal(p); }
        }

        public static bool StopService(string name, int timeoutMs)
        {
            try
            {
                using (var sc = new ServiceController(name))
                {
                    // An already-stopped service returns true without sending Stop, which would
                    // otherwise throw and be reported as false.
                    if (sc.Status == ServiceControllerStatus.Stopped) return true;
                    // Stop also stops the services that depend on this one.
                    if (sc.Status != ServiceControllerStatus.StopPending) sc.Stop();
                    // A cancel while waiting throws OperationCanceledException, which the catch
                    // below does not filter, so it reaches the caller.
                    return WaitFor(sc, ServiceControllerStatus.Stopped, timeoutMs);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception) { return false; }
        }

        public static bool StartService(string name, int timeoutMs)
        {
            try
            {
                using (var sc = new ServiceController(name))
                {
                    // An already-running service returns true with no command sent.
                    if (sc.Status == ServiceControllerStatus.Running) return true;
                    // A stop still under way (a cancelled or slow stop) must end before a start is taken.
                    if (sc.Status == ServiceControllerStatus.StopPending) WaitFor(sc, ServiceControllerStatus.Stopped, timeoutMs);
                    // Past that, the start command is sent before any wait, so a cancel only stops
                    // the waiting: a stopped service is never left stopped because of it.
                    if (sc.Status != ServiceControllerStatus.StartPending) sc.Start();
                    // Running out of time gives false even though the start command was already
                    // sent.
                    return WaitFor(sc, ServiceControllerStatus.Running, timeoutMs);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception) { return false; }
        }

        /// <summary>
        /// Pending states count as not running, and a service that cannot be looked up also gives
        /// false.
        /// </summary>
        public static bool IsServiceRunning(string name)
        {
            try
            {
                using (var sc = new ServiceController(name))
                    return sc.Status == ServiceControllerStatus.Running;
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception) { return false; }
        }

        /// <summary>이 서비스에 기대어 지금 돌고 있는 서비스 이름들(멈췄다 다시 켤 때 함께 켤 것). 못 읽으면 null.</summary>
        public static List<string> RunningDependents(string name)
        {
            try
            {
                // Services in a pending state are included, since only Stopped ones are dropped.
                using (var sc = new ServiceController(name))
                    return sc.DependentServices.Where(d => d.Status != ServiceControllerStatus.Stopped)
                                               .Select(d => d.ServiceName).ToList();
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception) { return null; }
        }

        /// <summary>
        /// A lookup failure answers "not disabled", so callers carry on and meet the failure in
        /// later calls.
        /// </summary>
        public static bool IsServiceDisabled(string name)
        {
            try
            {
                using (var sc = new ServiceController(name))
                    return sc.StartType == ServiceStartMode.Disabled;
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception) { return false; }
        }

        private static bool WaitFor(ServiceController sc, ServiceControllerStatus want, int timeoutMs)
        {
            // A negative timeout clamps to zero, giving one status check and no sleep.
            var deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(0, timeoutMs));
            while (true)
            {
                // Status is cached by ServiceController, so it must be refreshed before each
                // check.
                sc.Refresh();
                // Status is checked before the deadline and the cancel token, so a service that
                // reached the wanted state returns true even when already cancelled.
                if (sc.Status == want) return true;
                if (DateTime.UtcNow >= deadline) return false;
                Cancel.ThrowIfCancellationRequested();
                Thread.Sleep(Poll);
            }
        }

        private static string Field(string printer, Func<Winspool.PRINTER_INFO_2, IntPtr> pick)
        {
            // Stays null when the printer cannot be opened or read, because the callback never
            // runs.
            string value = null;
            if (string.IsNullOrEmpty(printer)) return null;
            // Default access (no defaults given) is enough to read level 2.
            WithInfo2(printer, 0, (h, info) => { value = Winspool.Str(pick(info)); return true; });
            return value;
        }

        /// <summary>프린터를 열어 PRINTER_INFO_2 를 읽고 use 에 넘긴다. 문자열은 읽은 버퍼를 가리키므로 use 안에서만 쓴다.</summary>
        private static bool WithInfo2(string printer, uint access, Func<IntPtr, Winspool.PRINTER_INFO_2, bool> use)
        {
            try
            {
                IntPtr h;
                bool opened;
                // No desired access means a null defaults pointer is passed, which requests
                // default access.
                if (access == 0) opened = Winspool.OpenPrinter(printer, out h, IntPtr.Zero);
                else
                {
                    var defaults = new Winspool.PRINTER_DEFAULTS { DesiredAccess = access };
                    opened = Winspool.OpenPrinter(printer, out h, ref defaults);
                }
                if (!opened) return false;
                try
                {
                    uint needed;
                    // The sizing call's result is ignored, and a needed size of zero is taken as
                    // failure.
                    Winspool.GetPrinter(h, 2, IntPtr.Zero, 0, out needed);
                    if (needed == 0) return false;
                    IntPtr buf = Marshal.AllocHGlobal((int)needed);
                    try
                    {
                        if (!Winspool.GetPrinter(h, 2, buf, needed, out needed)) return false;
                        // The struct's string pointers point into buf, which is freed after use
                        // returns, so use must copy anything it keeps.
                        var info = (Winspool.PRINTER_INFO_2)Marshal.PtrToStructure(buf, typeof(Winspool.PRINTER_INFO_2));
                        return use(h, info);
                    }
                    finally { Marshal.FreeHGlobal(buf); }
                }
                finally { Winspool.ClosePrinter(h); }
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { return false; }
        }
    }
}
