/*
 * Maps a BSOD bug check code to its official name and a plain Korean description for the report.
 * Both public lookups go through Find, which tries the main table first and then the alias table,
 * so an aliased code reports the same entry as its base code. A code found in neither table gives
 * null, which callers read as not in the table.
 */
using System.Collections.Generic;

namespace PCSolver.Core.Judge
{
    /// <summary>
    ///     진단 보고서 "종료 코드" 쪽. BSOD 버그체크 코드의 원래 이름과 평이한 설명을 한곳에 모은다.
    /// </summary>
    public static class BugCheckNames
    {
        /// <summary>
        /// Keyed by bug check code, and each key may appear only once, because a duplicate key in
        /// this collection initializer would throw when the type initializes.
        /// </summary>
        private static readonly Dictionary<uint, Entry> Table = new Dictionary<uint, Entry>
        {
            { 0x0A, new Entry("IRQL_NOT_LESS_OR_EQUAL", "드라이버나 메모리가 잘못된 곳을 건드림") },
            { 0x19, new Entry("BAD_POOL_HEADER", "메모리 영역 정보가 망가짐") },
            { 0x1A, new Entry("MEMORY_MANAGEMENT", "메모리 관리 오류") },
            { 0x1E, new Entry("KMODE_EXCEPTION_NOT_HANDLED", "윈도우 핵심 부분에서 처리하지 못한 오류") },
            { 0x3B, new Entry("SYSTEM_SERVICE_EXCEPTION", "윈도우 시스템 서비스 처리 중 오류") },
            { 0x4E, new Entry("PFN_LIST_CORRUPT", "메모리 목록이 망가짐") },
            { 0x50, new Entry("PAGE_FAULT_IN_NONPAGED_AREA", "없는 메모리 영역을 읽으려 함") },
            { 0x77, new Entry("KERNEL_STACK_INPAGE_ERROR", "디스크에서 윈도우 핵심 자료를 읽지 못함") },
            { 0x7A, new Entry("KERNEL_DATA_INPAGE_ERROR", "디스크에서 필요한 자료를 읽지 못함") },
            { 0x7E, new Entry("SYSTEM_THREAD_EXCEPTION_NOT_HANDLED", "시스템 작업(드라이버) 처리 중 오류") },
            { 0x7F, new Entry("UNEXPECTED_KERNEL_MODE_TRAP", "프로세서가 예상 밖의 오류를 냄") },
            { 0x8E, new Entry("KERNEL_MODE_EXCEPTION_NOT_HANDLED", "윈도우 핵심 부분에서 처리하지 못한 오류") },
            { 0x9F, new Entry("DRIVER_POWER_STATE_FAILURE", "장치 드라이버의 절전 전환 오류") },
            { 0xA5, new Entry("ACPI_BIOS_ERROR", "메인보드 바이오스(전원 관리) 오류") },
            { 0xC2, new Entry("BAD_POOL_CALLER", "드라이버가 메모리를 잘못 사용함") },
            { 0xD1, new Entry("DRIVER_IRQL_NOT_LESS_OR_EQUAL", "장치 드라이버가 메모리를 잘못 사용함") },
            { 0xEA, new Entry("THREAD_STUCK_IN_DEVICE_DRIVER", "장치 드라이버(주로 그래픽)가 멈춤") },
            { 0xEF, new Entry("CRITICAL_PROCESS_DIED", "윈도우 필수 프로그램이 죽음") },
            { 0xF4, new Entry("CRITICAL_OBJECT_TERMINATION", "윈도우 필수 프로그램이 끝나 버림(디스크 문제일 수 있음)") },
            { 0x101, new Entry("CLOCK_WATCHDOG_TIMEOUT", "프로세서가 응답하지 않음") },
            { 0x116, new Entry("VIDEO_TDR_FAILURE", "그래픽 드라이버가 응답하지 않음") },
            { 0x117, new Entry("VIDEO_TDR_TIMEOUT_DETECTED", "그래픽 드라이버가 제때 응답하지 않음") },
            { 0x124, new Entry("WHEA_UNCORRECTABLE_ERROR", "하드웨어 오류(프로세서 · 메모리 · 메인보드 등)") },
            { 0x133, new Entry("DPC_WATCHDOG_VIOLATION", "장치 응답이 너무 오래 걸림(드라이버나 저장장치)") },
            { 0x139, new Entry("KERNEL_SECURITY_CHECK_FAILURE", "윈도우 핵심 자료의 검사 실패(드라이버나 메모리)") },
            { 0xC000021A, new Entry("STATUS_SYSTEM_PROCESS_TERMINATED", "윈도우 로그인 관련 필수 프로그램이 끝남") },
        };

        /// <summary>
        /// Each alias differs from its target only by the 0x10000000 bit, so 0x1000007E resolves to
        /// 0x7E. A target must also exist in Table, or the alias finds nothing.
        /// </summary>
        private static readonly Dictionary<uint, uint> Aliases = new Dictionary<uint, uint>
        {
            { 0x1000007E, 0x7E }, { 0x1000008E, 0x8E }, { 0x100000EA, 0xEA },
        };

        /// <summary>
        /// Immutable pair of official name and Korean text, so the shared static entries stay
        /// unchanged after construction.
        /// </summary>
        private sealed class Entry
        {
            public readonly string Official;
            public readonly string Korean;

            public Entry(string official, string korean)
            {
                Official = official;
                Korean = korean;
            }
        }

        /// <summary>화면에 넣는 평이한 설명. null = 표에 없음.</summary>
        public static string Korean(uint code)
        {
            Entry e = Find(code);
            return e != null ? e.Korean : null;
        }

        /// <summary>원래 이름. null = 표에 없음.</summary>
        public static string Official(uint code)
        {
            Entry e = Find(code);
            return e != null ? e.Official : null;
        }

        /// <summary>
        /// Both public lookups share this one Entry, so a name and its description always come from
        /// the same row.
        /// </summary>
        private static Entry Find(uint code)
        {
            Entry e;
            if (Table.TryGetValue(code, out e)) return e;
            uint aliased;
            // Only one alias hop is taken: the aliased code is looked up in Table, never in
            // Aliases again.
            if (Aliases.TryGetValue(code, out aliased) && Table.TryGetValue(aliased, out e)) return e;
            return null;
        }
    }
}
