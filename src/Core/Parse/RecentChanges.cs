/*
 * Declares plain data types with no logic. RecentChange holds one change as string fields, and
 * RecentChangesResult groups a list of them with a Capped flag, a string list named Missing and
 * two counts.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.ServiceProcess;
using Microsoft.Win32;

namespace PCSolver.Core.Parse
{
    // 최근 변경 한 건과 그 집계 결과.
    public class RecentChange
    {
        public string At { get; set; } // yyyy-MM-dd HH:mm 현지 시각
        public string Kind { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Publisher { get; set; }
    }
    public sealed class RecentChangesResult
    {
        public List<RecentChange> Items;
        public bool Capped;
        public List<string> Missing;
        public int EventCount;
        public int ProgramCount;
    }
}
