using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;
using PCSolver.Core.Parse;
using PCSolver.Core.Win;

namespace PCSolver.Core.Collect
{
    /// <summary>
    /// 바깥과 연결돼 있는 프로그램 — 지금 밖으로 나가는 연결(ESTABLISHED, 바깥 주소)을
    /// 프로그램별로 묶고 서명·게시자를 붙인다.
    ///
    /// 윈도가 남겨 둔 연결 상자(TIME_WAIT) · 들을 준비만 된 포트(LISTEN) 는 바깥과의 통신이 아니라 세지 않는다.
    /// </summary>
    public sealed class ConnectionStep : ICollectStep
    {
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize,
                                                        bool bOrder, int ulAf,
                                                        int tableClass, uint reserved);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr hProcess, int flags,
                                                              StringBuilder exeName, ref int size);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        /// <summary>
        /// This limit caps the per-file certificate and WinTrust checks; because programs are
        /// ordered by connection count, the busiest ones are checked first.
        /// </summary>
        private const int  MaxSignChecks = 60;
        private const int  StateEstablished = 5; // MIB_TCP_STATE_ESTAB
        public string Name { get { return "외부 연결"; } }

        public void Run(ScanContext ctx)
        {
            var perPid = new Dictionary<int, int>();
            // The numbers are the address family and row size in bytes; Collect reads fixed
            // offsets that depend on both.
            int v4 = Collect(2, 24, perPid, ctx);   // AF_INET   — state, local addr(4), lport, remote addr(4), rport, pid
            int v6 = Collect(23, 56, perPid, ctx);  // AF_INET6  — 로컬 주소가 16바이트라 오프셋이 다르다

            // The step fails only when both tables fail; one readable table is enough to produce a
            // result.
            if (v4 < 0 && v6 < 0)
                throw new InvalidOperationException("연결 표를 읽지 못함");

            // 프로그램별로 묶는다. 실행 파일이 없으면 이름 기준으로만 묶되,
            // 이름이 같은 두 프로그램을 합치지 않도록 경로가 밝혀진 항목과는 합치지 않는다.
            var byKey = new Dictionary<string, ConnectionInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in perPid)
            {
                if (kv.Key <= 4) continue; // Idle·System PID 0·4 는 대상 외
                string exePath = ImagePath(kv.Key);
                string exe     = exePath != null ? Path.GetFileName(exePath) : ProcessName(kv.Key);
                if (string.IsNullOrEmpty(exe)) continue;
                // Programs with a known path are keyed by that path, and path-less ones by "?"
                // plus name, so the two kinds never share a key.
                string key = (exePath ?? "?" + exe);
                ConnectionInfo c;
                if (!byKey.TryGetValue(key, out c))
                {
                    c = new ConnectionInfo { ExeName = exe, ExePath = exePath };
                    byKey[key] = c;
                }
                c.Connections += kv.Value;
            }

            // 서명 확인은 같은 파일을 연결 개수만큼 하지 않도록 갈무리한다.
            int checks = 0;
            foreach (var c in byKey.Values.OrderByDescending(x => x.Connections))
            {
                // Programs without a path, and those past the limit, keep the default signature
                // fields because they are never checked.
                if (c.ExePath == null || checks >= MaxSignChecks) continue;
                ctx.Cancel.ThrowIfCancellationRequested();
                checks++;
                try
                {
                    var cert = X509Certificate.CreateFromSignedFile(c.ExePath);
                    c.Signed = true;
                    c.Publisher = CertSubject.CommonName(cert.Subject);
                }
                catch (Exception) { c.Signed = false; } // 서명을 읽지 못함 = 서명 없음 취급
                // Validity is checked only for files with a readable certificate; unsigned files
                // keep the default value.
                if (c.Signed) c.SignatureValid = WinTrust.IsSignatureValid(c.ExePath);
            }

            ctx.Connections = new List<ConnectionInfo>(byKey.Values);

            Log.Write("점검 - 외부 연결",
                "바깥과 연결된 프로그램 " + ctx.Connections.Count + "개"
                + " (연결 " + ctx.Connections.Sum(c => c.Connections) + "개, 위치 모름 "
                + ctx.Connections.Count(c => c.ExePath == null) + "개, 서명 없음 "
                + ctx.Connections.Count(c => c.ExePath != null && !c.Signed) + "개)"
                + (v4 < 0 ? ", IPv4 표 못 읽음" : "") + (v6 < 0 ? ", IPv6 표 못 읽음" : ""));
        }

        /// <summary>ESTABLISHED 이면서 바깥 주소인 연결을 프로세스별 개수로 더한다. 실패하면 -1.</summary>
        private static int Collect(int af, int rowSize, Dictionary<int, int> perPid, ScanContext ctx)
        {
            int size = 0;
            IntPtr ptr = IntPtr.Zero;
            try
            {
                // GetExtendedTcpTable 은 버퍼가 모자라면 필요한 크기를 알려 준다 (2차 호출)
                uint rc = GetExtendedTcpTable(IntPtr.Zero, ref size, false, af,
                                              5 /*TCP_TABLE_OWNER_PID_ALL*/, 0);
                // Up to four attempts are made because the table can grow between the size query
                // and the copy.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr);
                    ptr = Marshal.AllocHGlobal(size + 1024); // 나열하는 사이 늘어날 수 있어 여유를 둔다
                    // size is raised to match the allocation so that the API sees the extra 1024
                    // bytes as usable space.
                    size += 1024;
                    rc = GetExtendedTcpTable(ptr, ref size, false, af, 5 /*TCP_TABLE_OWNER_PID_ALL*/, 0);
                    if (rc == 0) break;
                    if (rc != 122 /*ERROR_INSUFFICIENT_BUFFER*/) return -1;
                }
                if (rc != 0) return -1;

                // The buffer starts with a 4-byte row count followed by fixed-size rows.
                int rows = Marshal.ReadInt32(ptr);
                IntPtr row = IntPtr.Add(ptr, 4);
                for (int i = 0; i < rows; i++)
                {
                    if (i % 500 == 0) ctx.Cancel.ThrowIfCancellationRequested();
                    int    state, ownPid;
                    IPAddress remote;
                    if (af == 2)
                    {
                        state  = Marshal.ReadInt32(row, 0);
                        // For IPv4 rows the remote address is at byte 12 and the PID at byte 20;
                        // the 4 bytes keep network order through GetBytes on little-endian
                        // Windows.
                        remote = new IPAddress(BitConverter.GetBytes(Marshal.ReadInt32(row, 12)));
                        ownPid = Marshal.ReadInt32(row, 20);
                    }
                    else
                    {
                        var b = new byte[16];
                        // For IPv6 rows the remote address is at byte 24, after a 16-byte local
                        // address, a 4-byte scope and a 4-byte port, so state and PID sit at 48
                        // and 52.
                        Marshal.Copy(IntPtr.Add(row, 24), b, 0, 16);
                        remote = new IPAddress(b);
                        state  = Marshal.ReadInt32(row, 48);
                        ownPid = Marshal.ReadInt32(row, 52);
                    }
                    if (state == StateEstablished && NetAddr.IsExternal(remote))
                    {
                        int c; perPid.TryGetValue(ownPid, out c); perPid[ownPid] = c + 1;
                    }
                    row = IntPtr.Add(row, rowSize);
                }
                // The return value is all rows, not just the counted ones, so 0 means an empty but
                // readable table, and only -1 means failure.
                return rows;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log.Write("점검 - 외부 연결", (af == 2 ? "IPv4" : "IPv6") + " 표 읽기 실패: " + ex.GetType().Name);
                return -1;
            }
            finally
            {
                if (ptr != IntPtr.Zero) Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>PID → 실행 파일 전체 경로. 볼 권한이 없으면 null.</summary>
        private static string ImagePath(int pid)
        {
            IntPtr h = OpenProcess(0x1000 /*QUERY_LIMITED_INFORMATION*/, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder(1024);
                int size = sb.Capacity;
                // On success, size holds the character count without the terminator, so only that
                // part of the buffer is returned.
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
            }
            finally { CloseHandle(h); }
        }

        /// <summary>
        /// PID 의 실행 파일 이름 — 보안 프로그램처럼 실행 파일을 열 수 없는 프로세스는
        /// ImagePath 가 null 이라 Process 객체로 이름을 얻는다.
        /// Process.MainModule 은 같은 상황에서 Win32Exception 을 던지므로
        /// ProcessName + '.exe' 로 합성한다 - 표시용으로 충분하다.
        /// </summary>
        private static string ProcessName(int pid)
        {
            try { using (var p = System.Diagnostics.Process.GetProcessById(pid)) return p.ProcessName + ".exe"; }
            catch (Exception) { return null; } // 이미 종료됐거나 이름을 읽지 못함
        }
    }
}
