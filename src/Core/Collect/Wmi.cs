using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Threading;

namespace PCSolver.Core.Collect
{
    /// <summary>
    /// WMI 묻기 — 결과 한 줄을 (속성 이름 → 값) 사전으로 돌려준다.
    /// ManagementException 은 잡지 않고 올려 보낸다(권한 거부 등은 부르는 쪽이 가른다).
    /// </summary>
    internal static class Wmi
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        public static List<Dictionary<string, object>> Query(string wql, CancellationToken ct)
        {
            return Query(@"root\cimv2", wql, ct);
        }

        /// <summary>ns 는 root\default · root\StandardCimv2 처럼 이 PC 의 이름 공간.</summary>
        public static List<Dictionary<string, object>> Query(string ns, string wql, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var rows = new List<Dictionary<string, object>>();
            // ReturnImmediately lets rows arrive one at a time, so cancellation is checked
            // between rows instead of only after the whole answer is in.
            var opts = new EnumerationOptions { Timeout = Timeout, ReturnImmediately = true, Rewindable = false };
            using (var q = new ManagementObjectSearcher(new ManagementScope(@"\\.\" + ns), new ObjectQuery(wql), opts))
            using (var rs = q.Get())
            {
                foreach (ManagementBaseObject o in rs)
                {
                    using (o)
                    {
                        ct.ThrowIfCancellationRequested();
                        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        foreach (PropertyData p in o.Properties) row[p.Name] = p.Value;
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>글 값. 칸이 없거나 null 이거나 글이 아니면 null.</summary>
        public static string Str(Dictionary<string, object> row, string key)
        {
            object v;
            return row != null && row.TryGetValue(key, out v) ? v as string : null;
        }

        /// <summary>
        /// 숫자 값. 칸이 없거나 null 이거나 숫자로 읽히지 않으면 0 — 없음과 0 을 가를 곳은 칸이 있는지 먼저 본다.
        /// </summary>
        public static long Long(Dictionary<string, object> row, string key)
        {
            object v;
            if (row == null || !row.TryGetValue(key, out v) || v == null) return 0;
            // uint64 counters above long.MaxValue are held at the top instead of wrapping negative.
            if (v is ulong u) return u > long.MaxValue ? long.MaxValue : (long)u;
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException) { return 0; }
        }
    }
}
