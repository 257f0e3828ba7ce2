using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Threading;

namespace PCSolver.Core.Collect
{
    /// <summary>
    /// 충돌 로그 공통부 — 이벤트 로그를 최근순으로 읽고, 행마다 호출부의 해석기로 판정한다.
    /// </summary>
    internal static class CrashLogReader
    {
        /// <summary>
        /// 읽은 수가 상한(MaxRecords)에 닿았는지 — 닿았으면 로그 전체를 본 것이 아니다.
        /// </summary>
        public static bool HitCap(int seen) { return seen >= MaxRecords; }

        public const int MaxRecords = 2000;

        /// <summary>
        /// 로그 하나를 최근순으로 읽어 parse 가 돌려준 것만 모은다.
        /// countBeyondCap 이면 상한 뒤의 기록도 seen 에 센다 (해석은 하지 않는다).
        /// </summary>
        public static List<T> Read<T>(string logName, string xpath,
                                      Func<EventRecord, DateTime, T> parse,
                                      CancellationToken ct,
                                      bool countBeyondCap, out int seen) where T : class
        {
            var list  = new List<T>();
            int total = 0;
            EventLogQuery q = new EventLogQuery(logName, PathType.LogName, xpath);
            q.ReverseDirection = true; // 최근 → 과거
            using (var reader = new EventLogReader(q))
            {
                EventRecord raw;
                while ((raw = reader.ReadEvent()) != null)
                {
                    using (raw)
                    {
                        // Without countBeyondCap, reading stops at the cap; with it, the loop
                        // keeps going only to count, so seen can go above MaxRecords.
                        if (total >= MaxRecords && !countBeyondCap) break;
                        total++;
                        if (total <= MaxRecords)
                        {
                            // Records without a timestamp count as seen but are never passed to
                            // parse.
                            DateTime? when = raw.TimeCreated;
                            if (when != null)
                            {
                                T hit = null;
                                // 해석하지 못한 행(예외 · null)은 건너뛰되 읽은 수에는 넣는다.
                                try { hit = parse(raw, when.Value.ToUniversalTime()); }
                                catch (Exception ex) when (!(ex is OperationCanceledException)) { hit = null; }
                                if (hit != null) list.Add(hit);
                            }
                        }
                    }
                    // Cancellation is checked after each record is disposed, so a cancelled read
                    // never leaves a record open.
                    ct.ThrowIfCancellationRequested();
                }
            }
            seen = total;
            return list;
        }

        public static IList<object> Values(EventRecord rec)
        {
            var vals = new List<object>();
            IList<EventProperty> props = rec.Properties;
            if (props != null) foreach (var p in props) vals.Add(p == null ? null : p.Value);
            return vals;
        }

        /// <summary>첫 Data 칸이 문자열일 때만 돌려준다 — Value 가 문자열이 아니면 ToString 이 타형 이름을 내놓는다.</summary>
        public static string FirstText(EventRecord rec)
        {
            IList<EventProperty> p = rec.Properties;
            // Any non-string first value returns null instead of a type name.
            return p != null && p.Count > 0 && p[0] != null ? p[0].Value as string : null;
        }
    }
}
