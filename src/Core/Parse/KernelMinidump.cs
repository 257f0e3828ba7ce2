/*
 * Reads an x64 kernel triage dump held in a byte array and picks the loaded driver most likely
 * behind the stop. Analyze checks size and header, reads the stop code, its four parameters and
 * the time, then builds the driver list from the triage context's driver table. For 0x9F-type
 * stops it first walks saved kernel objects (IRP, device stacks, the plug-and-play queue, a thread
 * stack) through SavedMemory, which maps kernel addresses via the data-block directory. If that
 * yields nothing, it matches addresses from the parameters, exception record, RIP and call stack
 * against driver ranges. Every step shares one per-analysis cache of file-info lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PCSolver.Core.Parse
{
    /// <summary>x64 커널 트리아지 덤프(미니덤프)를 읽어 멈춤을 일으켰을 만한 드라이버를 고른다.
    ///
    /// 자리(x64): _DUMP_HEADER 0x0/ValidDump 0x4/MachineImageType 0x30/BugCheckCode 0x38/
    ///   BugCheckParameter 0x40/ContextRecord 0x348/Exception 0xF00/DumpType 0xF98/SystemTime 0xFA8, 헤더 0x2000.
    /// 트리아지 덤프(DumpType=4): 헤더 뒤 DUMP_TRIAGE_CONTEXT { Context 0xC/Exception 0x10/
    ///   CallStack 0x28/Sizeofcallstack 0x2C/DriverListStart 0x30/DriverCount 0x34/DataBlocks 0x78/DataBlocksCount 0x7C }.
    /// 데이터 블록 디렉터리: ULONG64 Address 0x0/ULONG Offset 0x8/ULONG Size 0xC (한 줄 0x10).
    /// 드라이버 줄: ULONG 이름 위치 0x00/ULONG64 DllBase 0x38/ULONG SizeOfImage 0x48 (한 줄 0x90).
    /// 이름은 ULONG 글자 수 뒤에 UTF-16 글자가 온다.
    ///
    /// 트리아지 덤프에는 물리 메모리가 없어, 커널 주소는 데이터 블록 디렉터리를 거쳐서만 덤프 안 위치로 바꿀 수 있다.</summary>
    public static class KernelMinidump
    {
        /// <summary>읽을 덤프 파일 크기의 상한이다.</summary>
        public const int MaxBytes = 8 * 1024 * 1024;

        /// <summary>
        /// Fixed note texts that AnalyzeCore and Fill write into DumpCulprit.Note when no confident
        /// driver is named.
        /// </summary>
        public const string NoteUnreadable = "덤프 파일을 읽지 못함";
        public const string NoteTooBig = "덤프 파일이 커서 읽지 않음";
        public const string NoteNoFileInfo = "파일 정보 없음";
        public const string NoteNoHit = "덤프에서 드라이버 주소를 찾지 못함";

        // 전원 상태 오류 — 0x9F와 0x1000009F를 같은 갈래로 받는다.
        internal const string ViaPowerIrp = "전원 상태 오류 - 멈춘 전원 요청을 붙잡고 있던 장치의 드라이버";
        /// <summary>
        /// Notes for power-state hits chosen from indirect evidence. Fill copies them into Via
        /// because these hits carry no Via of their own, and it also marks the result uncertain.
        /// </summary>
        internal const string NotePowerStack = "전원 상태 오류 - 멈춘 장치에 붙은 드라이버";
        internal const string NotePnpWork = "전원 상태 오류 - 그때 장치 작업 중이던 드라이버";

        /// <summary>
        /// Appended by AnalyzeCore only in the graphics fallback, ahead of the listed installed
        /// graphics drivers.
        /// </summary>
        internal const string NoteGraphicsMaybe = "그래픽 드라이버 쪽일 수 있음";

        // --- _DUMP_HEADER
        internal const int HdrSignature = 0x00;            // "PAGE"
        internal const int HdrValidDump = 0x04;            // "DU64"
        internal const int HdrMachineImageType = 0x30;     // 0x8664 = AMD64
        internal const int HdrBugCheckCode = 0x38;
        internal const int HdrBugCheckParams = 0x40;       // ULONG64 4개
        internal const int HdrContextRecord = 0x348;
        internal const int HdrException = 0xF00;
        internal const int HdrDumpType = 0xF98;            // 4 = 트리아지
        internal const int HdrSystemTime = 0xFA8;          // FILETIME(UTC)
        /// <summary>
        /// The triage context starts right after this header, so each Tri* offset is added to
        /// 0x2000. For example, the driver count is read at file position 0x2000 + 0x34 = 0x2034.
        /// </summary>
        internal const int HeaderSize = 0x2000;
        internal const uint MachineAmd64 = 0x8664;
        internal const uint DumpTypeTriage = 4;

        // --- DUMP_TRIAGE_CONTEXT (트리아지 덤프는 헤더 뒤에서 시작)
        internal const int TriContextOffset = 0x0C;
        internal const int TriExceptionOffset = 0x10;
        internal const int TriCallStackOffset = 0x28;
        internal const int TriSizeOfCallStack = 0x2C;
        internal const int TriDriverListOffset = 0x30;
        internal const int TriDriverCount = 0x34;
        /// <summary>
        /// HeaderLooksRight requires at least 0x2000 + 0x50 = 0x2050 bytes. Later fields such as
        /// DataBlocks at 0x78 may still lie beyond the file end, and U32 then reads them as 0.
        /// </summary>
        internal const int TriageMinSize = 0x50;
        internal const int TriDataBlocksOffset = 0x78;
        internal const int TriDataBlocksCount = 0x7C;
        internal const int DataBlockSize = 0x10;
        internal const int BlkAddress = 0x00;              // ULONG64
        internal const int BlkOffset = 0x08;               // 덤프 파일 안 위치
        internal const int BlkSize = 0x0C;
        /// <summary>
        /// Caps the data-block directory so a corrupt count cannot force a huge allocation in
        /// SavedMemory.Read.
        /// </summary>
        internal const int MaxDataBlocks = 16384;

        // --- 드라이버 한 줄
        internal const int DrvNameOffset = 0x00;
        internal const int DrvDllBase = 0x38;
        internal const int DrvSizeOfImage = 0x48;
        internal const int DriverEntrySize = 0x90;
        /// <summary>
        /// Caps the driver table for the same reason. MaxNameChars limits each decoded name to 260
        /// UTF-16 characters.
        /// </summary>
        internal const int MaxDrivers = 4096;
        internal const int MaxNameChars = 260;

        // --- CONTEXT (x64)
        internal const int CtxRip = 0xF8;

        // --- EXCEPTION_RECORD
        internal const int ExcAddress = 0x10;              // PVOID

        // --- _IRP
        internal const int IrpType = 0x00;                 // USHORT, IRP = 6
        internal const int IrpStackCount = 0x42;
        internal const int IrpCurrentLocation = 0x43;      // 이 값-1 번째가 지금 돌고 있는 스택 줄
        /// <summary>
        /// Stack locations follow the IRP body, so location k (1-based) starts at IrpSize +
        /// (k-1)*IoStackSize. With CurrentLocation 2, the device pointer sits at 0xD0 + 0x48 + 0x28
        /// = 0x140 from the IRP.
        /// </summary>
        internal const int IrpSize = 0xD0;

        // --- _IO_STACK_LOCATION
        internal const int IoStackSize = 0x48;
        internal const int IoStackDeviceObject = 0x28;

        // --- _DEVICE_OBJECT / _DEVOBJ_EXTENSION / _DRIVER_OBJECT
        internal const int DevType = 0x00;                 // USHORT, DEVICE_OBJECT = 3
        internal const int DevDriverObject = 0x08;
        internal const int DevAttachedDevice = 0x18;       // 이 장치 위에 붙은 장치
        internal const int DevObjectExtension = 0x138;
        internal const int DevExtAttachedTo = 0x30;        // _DEVOBJ_EXTENSION.AttachedTo (이 장치가 붙은 아래 장치)
        internal const int DrvObjType = 0x00;              // USHORT, DRIVER_OBJECT = 4
        internal const int DrvObjDriverStart = 0x18;

        // --- _KTHREAD
        internal const int ThreadType = 0x00;
        internal const int ThreadStackLimit = 0x30;
        internal const int ThreadStackBase = 0x38;
        internal const int ThreadKernelStack = 0x58;

        // --- TRIAGE_9F_PNP
        internal const int Pnp9fSignature = 0x00;
        internal const int Pnp9fCompletionQueue = 0x08;
        internal const int PnpRequestDeviceNode = 0x10;
        internal const int DeviceNodePdo = 0x20;

        internal const ushort IoTypeIrp = 6;
        internal const ushort IoTypeDevice = 3;
        internal const ushort IoTypeDriver = 4;
        internal const byte ThreadObjectType = 6;          // _KTHREAD는 _DISPATCHER_HEADER의 Type(0x00)이 이 값으로 시작한다
        /// <summary>
        /// PnpQueuedDevices ignores the triage block unless its first USHORT equals this value.
        /// </summary>
        internal const ushort Triage9fPnpSignature = 0x8001;

        // 상한들 — 손상된 덤프가 무한 루프로 멈추지 못하게 한다
        internal const int MaxIrpStack = 64;
        internal const int MaxDeviceStack = 16;
        internal const int MaxPnpQueue = 16;
        internal const int MaxStackScanBytes = 64 * 1024;

        // 지문 읽기가 예상 밖의 오류에 부딪히면 NoteUnreadable로 돌아간다. OperationCanceledException은 건너뛰지 않고 내보낸다.
        public static DumpCulprit Analyze(byte[] dump, Func<string, DriverFileInfo> lookup)
        {
            // All parsing happens in AnalyzeCore. The filter lets a cancellation thrown by lookup
            // pass through Look and out to the caller, while every other exception becomes an
            // unreadable note.
            try { return AnalyzeCore(dump, lookup); }
            catch (Exception ex) when (ex is not OperationCanceledException) { return new DumpCulprit { Note = NoteUnreadable }; }
        }

        static DumpCulprit AnalyzeCore(byte[] b, Func<string, DriverFileInfo> lookup)
        {
            // The size test comes before the header test, so an oversized file reports NoteTooBig
            // even if its header is bad.
            if (b == null || b.Length == 0) return new DumpCulprit { Note = NoteUnreadable };
            if (b.Length > MaxBytes) return new DumpCulprit { Note = NoteTooBig };
            if (!HeaderLooksRight(b)) return new DumpCulprit { Note = NoteUnreadable };

            var c = new DumpCulprit
            {
                Code = U32(b, HdrBugCheckCode),
                Params = new ulong[4],
                AtUtc = TimeOf(U64(b, HdrSystemTime)),
            };
            // The four parameters are consecutive 64-bit values at 0x40, 0x48, 0x50 and 0x58.
            for (int i = 0; i < 4; i++) c.Params[i] = U64(b, HdrBugCheckParams + 8 * i);

            var drivers = ReadDriverListCore(b);
            // When the driver list fails, the result still carries the stop code, parameters and
            // time.
            if (drivers == null || drivers.Count == 0) { c.Note = NoteUnreadable; return c; }
            // One cache for the whole analysis, keyed by raw kernel name without regard to case.
            // Each name's lookup runs at most once, and a null result is cached too.
            var seen = new Dictionary<string, DriverFileInfo>(StringComparer.OrdinalIgnoreCase);

            // ① 전원 상태 오류는 멈춘 요청·장치에서 드라이버를 찾는다. ②는 이것이 잡히지 않을 때만 돈다.
            var via = PowerStateFailure(b, c.Code, c.Params, drivers, lookup, seen);
            // A power-state hit ends the analysis; the address scan below never runs.
            if (via != null) return Fill(c, via);

            // ② 멈춤 파라미터·예외 주소·RIP·호출 스택의 주소를 차례로 드라이버에 맞춰 본다.
            string ownFile = null, graphicsFile = null;
            // Candidates arrive lazily in priority order, so the first non-Windows match wins and
            // later addresses are never read.
            foreach (ulong addr in CandidateAddresses(b, c.Code, c.Params))
            {
                var hit = Find(drivers, addr);
                if (hit == null) continue;
                var info = Look(hit, lookup, seen);
                if (IsWindowsOwn(hit.FileName, info))
                {
                    // 윈도우 자체 파일은 범인으로 올리지 않고 기억만 해 둔다.
                    ownFile ??= hit.FileName;
                    // A match on a Windows graphics file is remembered separately for the graphics
                    // fallback below.
                    if (graphicsFile == null && WindowsGraphicsFiles.Contains(hit.FileName)) graphicsFile = hit.FileName;
                    continue;
                }
                return Fill(c, new Hit { Driver = hit, Info = info, Sure = true });
            }
            // Reached only when every candidate missed or landed in a Windows-owned file.
            c.Uncertain = true;
            c.Note = ownFile != null ? "윈도우 자체 파일 " + ownFile + " 에서 남" : NoteNoHit;

            // 그래픽 계열 멈춤이 윈도우 그래픽 파일에서 났다면 설치된 그래픽 드라이버를 짚어 둔다.
            if (graphicsFile != null && GraphicsCodes.Contains(c.Code))
            {
                // Runs only when a Windows graphics file was hit and the stop code is one of
                // GraphicsCodes; otherwise the plain note stays.
                var cards = GraphicsCards(drivers, lookup, seen);
                if (cards.Count > 0)
                    c.Note = "윈도우 그래픽 파일 " + graphicsFile + " 에서 남 · " + NoteGraphicsMaybe + ": " + string.Join(", ", cards);
            }
            return c;
        }

        /// <summary>
        /// Via takes the hit's Via when set, otherwise its Note. A sure hit with file info leaves
        /// Uncertain as it was. An indirect hit becomes uncertain, with NoFileInfo appended to its
        /// note when info is missing. A sure hit without info becomes uncertain with only the
        /// NoFileInfo note.
        /// </summary>
        static DumpCulprit Fill(DumpCulprit c, Hit h)
        {
            c.DriverFile = h.Driver.FileName;
            c.Via = h.Via ?? h.Note;
            if (h.Info != null)
            {
                c.Company = CleanText(h.Info.Company);
                c.Version = CleanText(h.Info.Version);
                c.FileDate = KoreanDate(h.Info.FileDate);
            }
            if (!h.Sure)
            {
                c.Uncertain = true;
                c.Note = h.Info == null ? h.Note + " · " + NoteNoFileInfo : h.Note;
            }
            else if (h.Info == null)
            {
                // 파일 정보가 없으면 확실하다고 하지 않는다.
                c.Uncertain = true;
                c.Note = NoteNoFileInfo;
            }
            return c;
        }

        /// <summary>
        /// A driver candidate from either phase, carrying the file info fetched for it and how it
        /// was chosen.
        /// </summary>
        sealed class Hit
        {
            public LoadedDriver Driver;
            public DriverFileInfo Info;
            public bool Sure; // false = 간접 근거로 고른 드라이버 — "확실"을 붙이지 않는다
            public string Note;
            // 붙으면 DumpCulprit.Via가 된다.
            public string Via;
        }

        // ── ① 전원 상태 오류 ──────────────────────────
        static Hit PowerStateFailure(byte[] b, uint code, ulong[] ps, List<LoadedDriver> drivers,
                Func<string, DriverFileInfo> lookup, Dictionary<string, DriverFileInfo> seen)
        {
            // Only 0x9F and 0x1000009F are handled. Any other code, or a dump without usable data
            // blocks, returns null so the address scan runs.
            switch (code)
            {
            case 0x9F:
            case 0x1000009F:
                var m = SavedMemory.Read(b);
                if (m == null) return null;
                // First tries the driver of the device in the IRP's current stack location. Only
                // that direct hit is Sure and carries Via. If it is missing or Windows-owned, the
                // topmost non-Windows driver on ps[1]'s device stack is used instead.
                if (ps[0] == 3) // 장치가 전원 요청을 오래 붙잡음 — ps[1] 장치, ps[3] 그 요청
                {
                    var suspect = DriverOfDevice(m, drivers, CurrentIrpDevice(m, ps[3]));
                    if (suspect != null)
                    {
                        var info = Look(suspect, lookup, seen);
                        if (!IsWindowsOwn(suspect.FileName, info)) return new Hit { Driver = suspect, Info = info, Sure = true, Via = ViaPowerIrp };
                    }
                    return TopmostNotWindows(m, drivers, DeviceStackTopDown(m, ps[1]), lookup, seen, NotePowerStack);
                }
                // Three tries in order: stacks of devices queued in the triage block, then each
                // device found on the waiting thread's stack by its own driver, then those
                // devices' whole stacks.
                if (ps[0] == 4) // 플러그 앤 플레이 작업을 기다리다 시간 초과 — ps[2] 그 스레드, ps[3] 트리아지 블록
                {
                    foreach (ulong queuedDev in PnpQueuedDevices(m, ps[3]))
                    {
                        var fromQueue = TopmostNotWindows(m, drivers, DeviceStackTopDown(m, queuedDev), lookup, seen, NotePnpWork);
                        if (fromQueue != null) return fromQueue;
                    }
                    // Computed once and reused by both loops below, so the thread stack is scanned
                    // only once.
                    var pnpDevs = DevicesOnThreadStack(m, ps[2], drivers);
                    foreach (ulong dev in pnpDevs)
                    {
                        var suspect = DriverOfDevice(m, drivers, dev);
                        // suspect is never null here, because DevicesOnThreadStack keeps only
                        // addresses for which DriverOfDevice already succeeded.
                        var info = Look(suspect, lookup, seen);
                        if (!IsWindowsOwn(suspect.FileName, info)) return new Hit { Driver = suspect, Info = info, Note = NotePnpWork };
                    }
                    foreach (ulong dev in pnpDevs)
                    {
                        var fromStack = TopmostNotWindows(m, drivers, DeviceStackTopDown(m, dev), lookup, seen, NotePnpWork);
                        if (fromStack != null) return fromStack;
                    }
                }
                return null;
            }
            return null;
        }

        // 요청에서 지금 돌고 있는 스택 줄의 장치를 꺼낸다.
        static ulong CurrentIrpDevice(SavedMemory m, ulong irp)
        {
            ushort type;
            // A zero or unreadable IRP, or a Type other than 6, yields 0, which DriverOfDevice
            // rejects through IsDevice.
            if (irp == 0 || !m.U16(irp, IrpType, out type) || type != IoTypeIrp) return 0;
            byte count, current;
            if (!m.U8(irp, IrpStackCount, out count) || !m.U8(irp, IrpCurrentLocation, out current)) return 0;
            // CurrentLocation must point inside the stack. With count 3, current may be 1 to 3; 0
            // or 4 is refused, as is any count over 64.
            if (count == 0 || count > MaxIrpStack || current < 1 || current > count) return 0;
            ulong dev;
            if (!m.U64(irp, IrpSize + (current - 1) * IoStackSize + IoStackDeviceObject, out dev)) return 0;
            return dev;
        }

        static bool IsDevice(SavedMemory m, ulong dev)
        {
            ushort type;
            // Unreadable memory counts as not a device, so callers can pass any saved value
            // without checking it first.
            return dev != 0 && m.U16(dev, DevType, out type) && type == IoTypeDevice;
        }

        // 장치 → 드라이버 객체 → 드라이버 시작 주소 → 읽어 들인 드라이버.
        static LoadedDriver DriverOfDevice(SavedMemory m, List<LoadedDriver> drivers, ulong dev)
        {
            // Each link (device type 3, nonzero driver object of type 4, nonzero DriverStart) must
            // read correctly. DriverStart is then matched against the loaded ranges.
            if (!IsDevice(m, dev)) return null;
            ulong drv, start = 0;
            ushort drvType;
            if (!m.U64(dev, DevDriverObject, out drv) || drv == 0) return null;
            if (!m.U16(drv, DrvObjType, out drvType) || drvType != IoTypeDriver) return null;
            if (!m.U64(drv, DrvObjDriverStart, out start) || start == 0) return null;
            return Find(drivers, start);
        }

        // 장치가 속한 스택을 맨 위부터 맨 아래까지 돌려준다.
        static List<ulong> DeviceStackTopDown(SavedMemory m, ulong dev)
        {
            // Two passes. The first goes down AttachedTo at most 16 steps, guarding against
            // cycles. The second climbs AttachedDevice from the bottom, collecting up to 17
            // devices. Reversing puts the top first: starting at function device D, with filter F
            // above it and physical device P below, the result is F, D, P.
            var stack = new List<ulong>();
            if (!IsDevice(m, dev)) return stack;
            // 아래 장치로 붙은 만큼 내려가 스택의 맨 아래를 찾는다
            ulong bottom = dev;
            var bottomSeen = new HashSet<ulong> { dev };
            for (int i = 0; i < MaxDeviceStack; i++)
            {
                ulong ext, attachedTo;
                if (!m.U64(bottom, DevObjectExtension, out ext) || ext == 0) break;
                if (!m.U64(ext, DevExtAttachedTo, out attachedTo) || !IsDevice(m, attachedTo) || !bottomSeen.Add(attachedTo)) break;
                bottom = attachedTo;
            }
            var seen = new HashSet<ulong> { bottom };
            stack.Add(bottom);
            ulong cur = bottom;
            for (int i = 0; i < MaxDeviceStack; i++)
            {
                ulong next;
                if (!m.U64(cur, DevAttachedDevice, out next) || !IsDevice(m, next) || !seen.Add(next)) break;
                stack.Add(next);
                cur = next;
            }
            stack.Reverse();
            return stack;
        }

        // 스택 맨 위부터 윈도우 자체가 아닌 첫 드라이버를 고른다.
        static Hit TopmostNotWindows(SavedMemory m, List<LoadedDriver> drivers, List<ulong> stackTopDown,
                Func<string, DriverFileInfo> lookup, Dictionary<string, DriverFileInfo> seen, string note)
        {
            // Devices whose driver cannot be resolved are skipped. The result is an indirect hit,
            // so Fill marks it uncertain.
            foreach (ulong dev in stackTopDown)
            {
                var drv = DriverOfDevice(m, drivers, dev);
                if (drv == null) continue;
                var info = Look(drv, lookup, seen);
                if (!IsWindowsOwn(drv.FileName, info)) return new Hit { Driver = drv, Info = info, Note = note };
            }
            return null;
        }

        // 트리아지 블록의 완료 대기열에 걸린 요청들의 물리 장치.
        static List<ulong> PnpQueuedDevices(SavedMemory m, ulong triage)
        {
            var devs = new List<ulong>();
            ushort sig;
            // The first 8 bytes of the list head and of each entry hold the next link. Adding the
            // head to visited stops a circular list when it returns to the head, and at most 16
            // entries are read.
            if (triage == 0 || !m.U16(triage, Pnp9fSignature, out sig) || sig != Triage9fPnpSignature) return devs;
            ulong head, entry;
            if (!m.U64(triage, Pnp9fCompletionQueue, out head) || head == 0 || !m.U64(head, 0, out entry)) return devs;
            var visited = new HashSet<ulong> { head };
            for (int i = 0; i < MaxPnpQueue && entry != 0 && visited.Add(entry); i++)
            {
                ulong node, pdo;
                // Each entry's device node pointer is at 0x10, and the node's physical device at
                // 0x20. Entries that fail any read are skipped, but the walk continues.
                if (m.U64(entry, PnpRequestDeviceNode, out node) && node != 0 && m.U64(node, DeviceNodePdo, out pdo) && IsDevice(m, pdo))
                    devs.Add(pdo);
                ulong next;
                if (!m.U64(entry, 0, out next)) break;
                entry = next;
            }
            return devs;
        }

        // 스레드의 커널 스택(최대 MaxStackScanBytes)에서 드라이버가 붙은 장치 주소를 찾는다.
        static List<ulong> DevicesOnThreadStack(SavedMemory m, ulong thread, List<LoadedDriver> drivers)
        {
            var devs = new List<ulong>();
            byte type;
            // The first byte must read 6, the thread object type, before any stack fields are
            // trusted.
            if (thread == 0 || !m.U8(thread, ThreadType, out type) || type != ThreadObjectType) return devs;
            ulong stackBase, stackLimit, kernelStack;
            if (!m.U64(thread, ThreadStackLimit, out stackLimit) || !m.U64(thread, ThreadStackBase, out stackBase)
                || !m.U64(thread, ThreadKernelStack, out kernelStack)) return devs;
            // KernelStack must lie in [StackLimit, StackBase). The scan runs from it, rounded down
            // to 8, toward StackBase. With 0x6000 bytes left it reads 3072 slots; with 0x20000
            // bytes it stops at 8192 slots (64 KB).
            if (stackLimit == 0 || kernelStack < stackLimit || kernelStack >= stackBase) return devs;
            ulong from = kernelStack & ~7UL;
            ulong slots = Math.Min((stackBase - from) / 8, (ulong)(MaxStackScanBytes / 8));
            var scanned = new HashSet<ulong>();
            for (ulong i = 0; i < slots; i++)
            {
                ulong v;
                if (!m.U64(from, (long)i * 8, out v) || v == 0) continue;
                // Accepted values are recorded so a device appearing several times is listed once,
                // in first-seen order from the current stack pointer upward.
                if (scanned.Contains(v)) continue;
                if (DriverOfDevice(m, drivers, v) != null)
                {
                    scanned.Add(v);
                    devs.Add(v);
                }
            }
            return devs;
        }

        // 읽어 들인 드라이버 중 그래픽 제조사 드라이버(최대 2개).
        static List<string> GraphicsCards(List<LoadedDriver> drivers, Func<string, DriverFileInfo> lookup, Dictionary<string, DriverFileInfo> seen)
        {
            // Walks drivers in table order, keeps at most two, and skips repeats by name in any
            // case and files judged Windows-owned.
            var cards = new List<string>();
            foreach (var d in drivers)
            {
                if (cards.Count >= 2) break;
                if (Array.IndexOf(GraphicsVendorFiles, d.FileName.ToLowerInvariant()) >= 0
                    && !cards.Exists(n => string.Equals(n, d.FileName, StringComparison.OrdinalIgnoreCase))
                    && !IsWindowsOwn(d.FileName, Look(d, lookup, seen)))
                    cards.Add(d.FileName);
            }
            return cards;
        }

        /// <summary>
        /// Stop codes counted as graphics-related for the fallback note in AnalyzeCore.
        /// </summary>
        static readonly HashSet<uint> GraphicsCodes = new HashSet<uint>
        {
            0x10E, // VIDEO_MEMORY_MANAGEMENT_INTERNAL
            0x116, // VIDEO_TDR_FAILURE
            0x117, // VIDEO_TDR_TIMEOUT_DETECTED
            0x119, // VIDEO_SCHEDULER_INTERNAL_ERROR
        };
        /// <summary>
        /// Windows graphics files whose hit, together with a graphics stop code, triggers the
        /// search for vendor drivers.
        /// </summary>
        static readonly HashSet<string> WindowsGraphicsFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "dxgkrnl.sys", "dxgmms1.sys", "dxgmms2.sys", "watchdog.sys",
        };
        /// <summary>
        /// Entries are lowercase because GraphicsCards compares them against ToLowerInvariant file
        /// names with Array.IndexOf.
        /// </summary>
        private static readonly string[] GraphicsVendorFiles =
        {
            "nvlddmkm.sys",   // NVIDIA
            "amdkmdag.sys", "atikmdag.sys", "atikmpag.sys",   // AMD
            "igdkmd64.sys", "igdkmdn64.sys", "igdkmdnd64.sys",  // Intel
        };

        // 파일 정보(회사)를 읽지 못했을 때 윈도우 자체 파일로 보는 이름들.
        internal static readonly HashSet<string> CoreNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ntoskrnl.exe", "ntkrnlmp.exe", "ntkrnlpa.exe", "ntkrpamp.exe", "hal.dll", "kdcom.dll",
            "ci.dll", "pshed.dll", "bootvid.dll", "clfs.sys",
            "win32k.sys", "win32kbase.sys", "win32kfull.sys", "ntfs.sys", "tcpip.sys", "ndis.sys", "fltmgr.sys",
        };

        /// <summary>
        /// With file info, only the company text decides: it must contain "Microsoft" in any case,
        /// and a null company counts as not Windows. Without info, the file name is checked against
        /// CoreNames.
        /// </summary>
        static bool IsWindowsOwn(string fileName, DriverFileInfo info)
            => info != null ? info.Company != null && info.Company.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0
                            : CoreNames.Contains(fileName);

        /// <summary>
        /// Public entry that returns null instead of throwing. An empty array fails
        /// HeaderLooksRight's length test.
        /// </summary>
        public static List<LoadedDriver> ReadDriverList(byte[] dump)
        {
            try
            {
                if (dump == null || dump.Length > MaxBytes || !HeaderLooksRight(dump)) return null;
                return ReadDriverListCore(dump);
            }
            catch (Exception) { return null; }
        }

        static bool HeaderLooksRight(byte[] b)
        {
            // Demands 0x2050 bytes, the two ASCII signatures, machine type AMD64 and DumpType 4.
            // Any other dump type is refused.
            if (b.Length < HeaderSize + TriageMinSize) return false;
            if (!Ascii(b, HdrSignature, "PAGE") || !Ascii(b, HdrValidDump, "DU64")) return false;
            if (U32(b, HdrMachineImageType) != MachineAmd64) return false;
            return U32(b, HdrDumpType) == DumpTypeTriage;
        }

        static List<LoadedDriver> ReadDriverListCore(byte[] b)
        {
            uint listAt = U32(b, HeaderSize + TriDriverListOffset);
            uint count = U32(b, HeaderSize + TriDriverCount);
            if (count == 0 || count > MaxDrivers) return null;
            // The whole table must fit in the file before any entry is read, so each U32 and U64
            // below stays in range.
            if (!Fits(b, listAt, count * (long)DriverEntrySize)) return null;
            var drivers = new List<LoadedDriver>((int)count);
            for (long i = 0; i < count; i++)
            {
                long at = listAt + i * DriverEntrySize;
                string raw = DumpString(b, U32(b, at + DrvNameOffset));
                string file = FileNameOf(raw);
                ulong start = U64(b, at + DrvDllBase);
                uint size = U32(b, at + DrvSizeOfImage);
                // Entries with an unreadable or invalid name, zero base or zero size are dropped,
                // not kept as blanks.
                if (file != null && start != 0 && size != 0)
                    drivers.Add(new LoadedDriver { RawName = raw, FileName = file, Start = start, Size = size });
            }
            // 절반 넘게 못 읽으면 손상된 목록으로 본다
            if (drivers.Count * 2 < count) return null;
            // With count 10, four good entries give 8 < 10 and the list is refused; five give 10 <
            // 10, which is false, so the five are returned.
            return drivers;
        }

        // 멈춤 파라미터 → 예외 주소 → RIP → 호출 스택 순으로 주소를 낸다.
        static IEnumerable<ulong> CandidateAddresses(byte[] b, uint code, ulong[] ps)
        {
            int index;
            // For stop codes listed in FaultParam, the indicated parameter comes first. For 0xD1
            // that is ps[3].
            if (FaultParam.TryGetValue(code, out index) && ps[index] != 0) yield return ps[index];

            long excAt = HdrException;
            uint triExc = U32(b, HeaderSize + TriExceptionOffset);
            // Uses the exception record at the triage context's offset when set and large enough;
            // otherwise the header's copy at 0xF00.
            if (triExc != 0 && Fits(b, triExc, ExcAddress + 8)) excAt = triExc;
            ulong excAddress = U64(b, excAt + ExcAddress);
            if (excAddress != 0) yield return excAddress;

            long ctxAt = HdrContextRecord;
            uint triCtx = U32(b, HeaderSize + TriContextOffset);
            // Same choice for the context record: the triage copy if present and covering RIP at
            // 0xF8, else the header's at 0x348.
            if (triCtx != 0 && Fits(b, triCtx, CtxRip + 8)) ctxAt = triCtx;
            ulong rip = U64(b, ctxAt + CtxRip);
            if (rip != 0) yield return rip;

            uint stackAt = U32(b, HeaderSize + TriCallStackOffset);
            long stackLen = Math.Min((long)U32(b, HeaderSize + TriSizeOfCallStack), MaxStackScanBytes);
            // The call stack is scanned as raw 8-byte words, capped at 64 KB and clipped at the
            // file end. Every nonzero word is yielded, whether or not it is a return address.
            if (stackAt == 0 || stackLen <= 0) yield break;
            if (stackAt + stackLen > b.Length) stackLen = b.Length - stackAt;
            for (long p = stackAt; p + 8 <= stackAt + stackLen; p += 8)
            {
                ulong v = U64(b, p);
                if (v != 0) yield return v;
            }
        }

        // 멈춤 코드 → 멈춘 주소가 적힌 파라미터 번호
        static readonly Dictionary<uint, int> FaultParam = new Dictionary<uint, int>
        {
            { 0x0A, 3 },        // IRQL_NOT_LESS_OR_EQUAL
            { 0xD1, 3 },        // DRIVER_IRQL_NOT_LESS_OR_EQUAL
            { 0xC5, 3 },        // DRIVER_CORRUPTED_EXPOOL
            { 0x1E, 1 },        // KMODE_EXCEPTION_NOT_HANDLED
            { 0x1000001E, 1 },
            { 0x7E, 1 },        // SYSTEM_THREAD_EXCEPTION_NOT_HANDLED
            { 0x1000007E, 1 },
            { 0x8E, 1 },        // KERNEL_MODE_EXCEPTION_NOT_HANDLED
            { 0x1000008E, 1 },
            { 0x3B, 1 },        // SYSTEM_SERVICE_EXCEPTION
            { 0x50, 2 },        // PAGE_FAULT_IN_NONPAGED_AREA
            { 0x10000050, 2 },
        };

        // ── 덤프 파일 안 위치 접근
        static bool Fits(byte[] b, long at, long length) => at >= 0 && length >= 0 && at <= b.Length && length <= b.Length - at;
        /// <summary>
        /// Out-of-range reads return 0 instead of throwing, so callers treat zero as absent. A U32
        /// at b.Length - 2 fails Fits and gives 0.
        /// </summary>
        static uint U32(byte[] b, long at) { if (!Fits(b, at, 4)) return 0; return BitConverter.ToUInt32(b, (int)at); }
        static ulong U64(byte[] b, long at) { if (!Fits(b, at, 8)) return 0; return BitConverter.ToUInt64(b, (int)at); }
        static bool Ascii(byte[] b, int at, string s)
        {
            if (!Fits(b, at, s.Length)) return false;
            for (int i = 0; i < s.Length; i++) if (b[at + i] != (byte)s[i]) return false;
            return true;
        }

        // 글자 수(ULONG) 뒤에 UTF-16 글자가 오는 이름을 꺼낸다. 읽을 수 없으면 null을 돌려준다.
        static string DumpString(byte[] b, uint at)
        {
            // Offset 0 means the entry has no name.
            if (at == 0) return null;
            uint len = U32(b, at);
            if (!Fits(b, at, 4)) return null;
            if (len == 0) return null;
            // The character count is capped at 260 and at the bytes left in the file. A length of
            // 300 decodes 260 characters (520 bytes).
            long chars = Math.Min(len, MaxNameChars);
            long room = (b.Length - (at + 4L)) / 2;
            if (room <= 0) return null;
            if (chars > room) chars = room;
            string s = Encoding.Unicode.GetString(b, (int)(at + 4), (int)chars * 2);
            int nul = s.IndexOf('\0');
            // Text after the first NUL is dropped, so padding and garbage past the terminator do
            // not matter.
            if (nul >= 0) s = s.Substring(0, nul);
            s = s.Trim();
            foreach (char ch in s)
                if (char.IsControl(ch) || char.IsSurrogate(ch)) return null; // 정상 파일 이름에 쓰이지 않는 글자(서로게이트 조각 포함)
            return s.Length == 0 ? null : s;
        }

        // 커널의 줄 이름을 파일 이름으로. 줄 이름은 "\SystemRoot\system32\drivers\m.sys"처럼 경로로 오고,
        // 마지막 \ 뒤가 파일 이름이다.
        static string FileNameOf(string raw)
        {
            if (raw == null) return null;
            int i = Math.Max(raw.LastIndexOf('\\'), raw.LastIndexOf('/'));
            var name = (i >= 0 ? raw.Substring(i + 1) : raw).Trim();
            // Rejects an empty name, a name over 128 characters, or one containing characters that
            // Path.GetInvalidFileNameChars lists; the driver entry is then skipped.
            if (name.Length == 0 || name.Length > 128 || name.IndexOfAny(BadFileChars) >= 0) return null;
            return name;
        }

        static DateTime TimeOf(ulong fileTime)
        {
            // The FILETIME is taken as signed. Zero, or a value with the high bit set, gives
            // MinValue, as do years outside 2000 to 2100.
            long v = (long)fileTime;
            if (v <= 0) return DateTime.MinValue;
            try
            {
                var t = DateTime.FromFileTimeUtc(v);
                return t.Year >= 2000 && t.Year <= 2100 ? t : DateTime.MinValue;
            }
            catch (ArgumentOutOfRangeException) { return DateTime.MinValue; }
        }

        static string CleanText(string s)
        {
            // Strips control characters and trims, returning null when nothing is left, so blank
            // company or version text stays unset.
            if (s == null) return null;
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                if (!char.IsControl(c)) sb.Append(c);
            s = sb.ToString().Trim();
            return s.Length == 0 ? null : s;
        }
        static string KoreanDate(DateTime? t)
        {
            if (t == null) return null;
            // Local times are converted to UTC and Unspecified ones are assumed to be UTC. Years
            // outside 1980 to 2100 give null, and otherwise the first 10 characters of
            // Kst.Format's output are kept.
            var u = t.Value.Kind == DateTimeKind.Local ? t.Value.ToUniversalTime() : DateTime.SpecifyKind(t.Value, DateTimeKind.Utc);
            if (u.Year < 1980 || u.Year > 2100) return null;
            return Kst.Format(new DateTimeOffset(u)).Substring(0, 10);
        }

        static LoadedDriver Find(List<LoadedDriver> drivers, ulong address)
        {
            // Linear search in table order; when ranges overlap, the earlier entry wins.
            foreach (var d in drivers) if (d.Contains(address)) return d;
            return null;
        }

        static DriverFileInfo Look(LoadedDriver d, Func<string, DriverFileInfo> lookup, Dictionary<string, DriverFileInfo> seen)
        {
            DriverFileInfo info;
            // A cached null is returned as is, so a failed or missing lookup is not retried for
            // the same name.
            if (seen.TryGetValue(d.RawName, out info)) return info;
            info = null;
            if (lookup != null)
            {
                // Any failure from lookup other than cancellation is recorded as no info. Callers
                // then fall back to CoreNames and mark the result uncertain.
                try { info = lookup(d.RawName); }
                catch (Exception ex) when (ex is not OperationCanceledException) { info = null; }
            }
            seen[d.RawName] = info;
            return info;
        }

        static readonly char[] BadFileChars = Path.GetInvalidFileNameChars();

        public sealed class LoadedDriver
        {
            public string RawName;
            public string FileName;
            public ulong Start;
            public uint Size;

            /// <summary>
            /// The range is half-open, and the subtraction form cannot overflow. With Start
            /// 0xFFFFF80000000000 and Size 0x1000, ...0FFF is inside and ...1000 is not.
            /// </summary>
            public bool Contains(ulong address) => address >= Start && address - Start < Size;
        }

        // 데이터 블록 디렉터리로 커널 주소를 덤프 안 위치로 바꿔 읽는다.
        internal sealed class SavedMemory
        {
            /// <summary>
            /// Parallel arrays sorted by kernel address: block start, file position and length of
            /// each saved block.
            /// </summary>
            readonly byte[] _b;
            readonly ulong[] _va;
            readonly long[] _at;
            readonly uint[] _len;
            /// <summary>
            /// How many blocks TryAt checks backward from the binary-search match, allowing for
            /// overlapping blocks.
            /// </summary>
            const int BackScan = 32;

            SavedMemory(byte[] b, ulong[] va, long[] at, uint[] len)
            {
                _b = b;
                _va = va;
                _at = at;
                _len = len;
            }

            public static SavedMemory Read(byte[] b)
            {
                uint dirAt = KernelMinidump.U32(b, HeaderSize + TriDataBlocksOffset);
                uint count = KernelMinidump.U32(b, HeaderSize + TriDataBlocksCount);
                // dirAt is a file position, and the whole directory must fit in the file before it
                // is read.
                if (dirAt == 0 || count == 0 || count > MaxDataBlocks || !Fits(b, dirAt, count * (long)DataBlockSize)) return null;
                var vas = new List<ulong>((int)count);
                var offsets = new List<long>((int)count);
                var lengths = new List<uint>((int)count);
                for (long i = 0; i < count; i++)
                {
                    long at = dirAt + i * DataBlockSize;
                    ulong va = KernelMinidump.U64(b, at + BlkAddress);
                    uint offset = KernelMinidump.U32(b, at + BlkOffset);
                    uint size = KernelMinidump.U32(b, at + BlkSize);
                    // Blocks with zero address or size, data outside the file, or an address range
                    // that would wrap past 2^64 are dropped.
                    if (va != 0 && size != 0 && Fits(b, offset, size) && va <= ulong.MaxValue - size)
                    {
                        vas.Add(va);
                        offsets.Add(offset);
                        lengths.Add(size);
                    }
                }
                if (vas.Count == 0) return null;
                var sortedVa = vas.ToArray();
                var order = new int[sortedVa.Length];
                for (int i = 0; i < order.Length; i++) order[i] = i;
                // Array.Sort(keys, items) reorders order alongside the addresses, which then
                // rebuilds the offset and length arrays in the same sorted order.
                Array.Sort(sortedVa, order);
                var sortedAt = new long[order.Length];
                var sortedLen = new uint[order.Length];
                for (int i = 0; i < order.Length; i++)
                {
                    sortedAt[i] = offsets[order[i]];
                    sortedLen[i] = lengths[order[i]];
                }
                return new SavedMemory(b, sortedVa, sortedAt, sortedLen);
            }

            public bool TryAt(ulong va, long offset, int length, out long fileAt)
            {
                fileAt = 0;
                // A negative offset, a non-positive length or an address sum that would overflow
                // is refused before the search.
                if (offset < 0 || length <= 0 || va > ulong.MaxValue - (ulong)offset) return false;
                ulong target = va + (ulong)offset;
                int lo = 0, hi = _va.Length - 1, found = -1;
                while (lo <= hi)
                {
                    int mid = lo + (hi - lo) / 2;
                    // Finds the last block starting at or below the target; found stays -1 when
                    // every block starts above it.
                    if (_va[mid] <= target) { found = mid; lo = mid + 1; }
                    else hi = mid - 1;
                }
                // 블록이 겹칠 수 있어 바로 앞 몇 블록까지 거슬러 본다
                for (int i = found, n = 0; i >= 0 && n < BackScan; i--, n++)
                {
                    ulong delta = target - _va[i];
                    // The whole read must fit in one block. For a block at 0x1000 of length 0x100,
                    // an 8-byte read at 0x10FC has delta 0xFC but only 4 bytes left, so that block
                    // fails.
                    if (delta < _len[i] && (ulong)length <= _len[i] - delta)
                    {
                        fileAt = _at[i] + (long)delta;
                        return Fits(_b, fileAt, length);
                    }
                }
                return false;
            }

            /// <summary>
            /// U8, U16 and U64 return false with v = 0 when no saved block covers the requested
            /// bytes.
            /// </summary>
            public bool U8(ulong va, long offset, out byte v)
            {
                v = 0;
                long at;
                if (!TryAt(va, offset, 1, out at)) return false;
                v = _b[at];
                return true;
            }

            public bool U16(ulong va, long offset, out ushort v)
            {
                v = 0;
                long at;
                if (!TryAt(va, offset, 2, out at)) return false;
                v = BitConverter.ToUInt16(_b, (int)at);
                return true;
            }

            public bool U64(ulong va, long offset, out ulong v)
            {
                v = 0;
                long at;
                if (!TryAt(va, offset, 8, out at)) return false;
                v = BitConverter.ToUInt64(_b, (int)at);
                return true;
            }
        }
    }
}
