// Stands in for PCSolver's server, which is not in the repository (shared/SERVER.md): the console
// start of StandInServer.
//   PcServer.exe [--port 8787] [--code 482913] [--shop NAME] [--customer NAME] [--tech NAME]
//                [--names FILE] [--reports DIR]
// Enter gives a new code for the --customer name; a name typed before Enter, one for that customer.
using System;
using System.Globalization;
using System.Threading;

namespace PcServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var o = new StandInOptions { Port = 8787 };
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string v = args[i + 1];
                switch (args[i])
                {
                    case "--port": o.Port = int.Parse(v, CultureInfo.InvariantCulture); break;
                    case "--code": o.Code = v; break;
                    case "--shop": o.ShopName = v; break;
                    case "--customer": o.CustomerName = v; break;
                    case "--tech": o.TechName = v; break;
                    case "--names": o.NamesFile = v; break;
                    case "--reports": o.ReportDir = v; break;
                    default: Console.Error.WriteLine("모르는 옵션: " + args[i]); return 2;
                }
            }

            var server = new StandInServer(o);
            server.Start();
            Console.WriteLine("PcServer (stand-in) listening on " + server.BaseUrl + "/");
            Console.WriteLine("  program:       PCSolver.exe --server " + server.BaseUrl);
            Console.WriteLine("  error reports: PGERR_ENDPOINT=" + server.ErrorReportUrl + "  (kept in " + server.ReportDir + ")");
            Console.WriteLine("연결 번호: " + server.FirstCode + "   (Enter = 새 번호, 고객 이름 + Enter = 그 고객의 새 번호, Ctrl+C = 끝)");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string name = line.Trim().Length > 0 ? line.Trim() : o.CustomerName;
                Console.WriteLine("연결 번호: " + server.NewCode(null, name) + "   (고객: " + name + ")");
            }
            // No console to read from: keep serving until the process is stopped.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
