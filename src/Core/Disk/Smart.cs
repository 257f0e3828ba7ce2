using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace PCSolver.Core.Disk
{
    /// <summary>
    /// 이 PC 의 물리 디스크와 그 건강 정보(NVMe 건강 기록 · ATA SMART). 읽기만 한다.
    ///
    /// 자리: STORAGE_DEVICE_DESCRIPTOR VendorIdOffset 12 / ProductIdOffset 16 / SerialNumberOffset 24 / BusType 28.
    /// NVMe 건강 기록(로그 페이지 2): 0 위험 신호 / 3 예비 영역 % / 4 예비 기준 % / 5 수명 사용 % / 160 데이터 오류 수(16바이트).
    /// ATA SMART 자료(STORAGE_PREDICT_FAILURE.VendorSpecific): 2 부터 12바이트 줄 30개 — 0 번호 / 5 원값(6바이트).
    /// </summary>
    public static class Smart
    {
        public sealed class DiskRow
        {
            public int Number;
            /// <summary>"C: D:" 처럼 공백으로 나눈 드라이브 글자.</summary>
            public string Letters;
            public string Model;
            public string Serial;
            /// <summary>"NVMe SSD" · "SSD" · "HDD", 모르면 null.</summary>
            public string Kind;
            public DiskHealthSource Source;
            public DiskHealthInfo Health = new DiskHealthInfo();
        }

        private const uint IoctlStorageQueryProperty = 0x002D1400;
        private const uint IoctlStorageGetDeviceNumber = 0x002D1080;
        private const uint IoctlStoragePredictFailure = 0x002D1100;
        private const uint GenericReadWrite = 0xC0000000;
        private const uint ShareReadWrite = 0x3;
        private const uint OpenExisting = 3;
        private const int ErrorFileNotFound = 2;

        private const int BusTypeAta = 3, BusTypeSata = 11, BusTypeNvme = 17;
        private const int StorageDeviceProperty = 0, StorageDeviceSeekPenaltyProperty = 7, StorageDeviceProtocolSpecificProperty = 50;
        private const int ProtocolTypeNvme = 3, NvmeDataTypeLogPage = 2, NvmeLogPageHealthInfo = 2;
        private const int ProtocolDataHeader = 40;   // STORAGE_PROTOCOL_SPECIFIC_DATA
        private const int NvmeLogSize = 512;

        // ATA SMART attribute numbers.
        private const byte AtaReallocated = 5, AtaReportedUncorrect = 187, AtaPending = 197, AtaUncorrectable = 198, AtaCrc = 199;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security,
            uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] inBuffer, int inSize,
            byte[] outBuffer, int outSize, out int returned, IntPtr overlapped);

        /// <summary>PhysicalDrive0 부터 AppInfo.MaxDisks 개까지. 꽂았다 뺐다 하는 저장 장치(USB 메모리 등)는 뺀다.</summary>
        public static List<DiskRow> Enumerate()
        {
            var letters = LettersByDisk();
            var rows = new List<DiskRow>();
            // Disk numbers can have gaps (a removed disk keeps its number), so every number up to
            // the cap is tried.
            for (int n = 0; n < AppInfo.MaxDisks; n++)
            {
                var row = ReadDisk(n, letters);
                if (row != null) rows.Add(row);
            }
            return rows;
        }

        private static DiskRow ReadDisk(int n, Dictionary<int, List<string>> letters)
        {
            string path = @"\\.\PhysicalDrive" + n;
            // Health needs read/write access (administrator); without it the disk is still listed
            // from a handle with no access, and its health stays unread.
            var h = CreateFile(path, GenericReadWrite, ShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            if (h.IsInvalid)
            {
                int err = Marshal.GetLastWin32Error();
                h.Dispose();
                if (err == ErrorFileNotFound) return null;
                h = CreateFile(path, 0, ShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
                if (h.IsInvalid) { h.Dispose(); return null; }
            }
            using (h)
            {
                var desc = Query(h, StorageDeviceProperty, 1024);
                if (desc == null || desc.Length < 32) return null;
                if (desc[10] != 0) return null;                      // RemovableMedia
                int bus = (int)BitConverter.ToUInt32(desc, 28);
                var row = new DiskRow
                {
                    Number = n,
                    Model = Join(Ascii(desc, BitConverter.ToUInt32(desc, 12)), Ascii(desc, BitConverter.ToUInt32(desc, 16))),
                    Serial = Ascii(desc, BitConverter.ToUInt32(desc, 24)),
                };
                List<string> mine;
                row.Letters = letters.TryGetValue(n, out mine) ? string.Join(" ", mine) : "";

                var seek = Query(h, StorageDeviceSeekPenaltyProperty, 12);
                if (bus == BusTypeNvme) row.Kind = "NVMe SSD";
                else if (seek != null && seek.Length >= 9) row.Kind = seek[8] != 0 ? "HDD" : "SSD";

                if (bus == BusTypeNvme) ReadNvme(h, row);
                else if (bus == BusTypeAta || bus == BusTypeSata) ReadAta(h, row);
                // Other buses (USB boxes, RAID) do not pass the health data through.

                row.Health.Letters = row.Letters;
                row.Health.Model = row.Model;
                row.Health.ReadOk = row.Source != DiskHealthSource.None;
                return row;
            }
        }

        private static void ReadNvme(SafeFileHandle h, DiskRow row)
        {
            var buf = new byte[8 + ProtocolDataHeader + NvmeLogSize];
            Put(buf, 0, StorageDeviceProtocolSpecificProperty);
            Put(buf, 4, 0);                                   // PropertyStandardQuery
            Put(buf, 8, ProtocolTypeNvme);
            Put(buf, 12, NvmeDataTypeLogPage);
            Put(buf, 16, NvmeLogPageHealthInfo);
            Put(buf, 24, ProtocolDataHeader);                 // ProtocolDataOffset
            Put(buf, 28, NvmeLogSize);                        // ProtocolDataLength
            int got;
            if (!DeviceIoControl(h, IoctlStorageQueryProperty, buf, buf.Length, buf, buf.Length, out got, IntPtr.Zero)) return;
            // The answer is a STORAGE_PROTOCOL_DATA_DESCRIPTOR: the log sits at 8 + the offset it
            // reports back.
            int at = 8 + (int)BitConverter.ToUInt32(buf, 24);
            if (BitConverter.ToUInt32(buf, 28) < NvmeLogSize || at + NvmeLogSize > got) return;
            var log = new byte[NvmeLogSize];
            Array.Copy(buf, at, log, 0, NvmeLogSize);
            ReadNvmeLog(row.Health, log);
            row.Source = DiskHealthSource.Nvme;
        }

        private static void ReadAta(SafeFileHandle h, DiskRow row)
        {
            var buf = new byte[4 + 512];                      // STORAGE_PREDICT_FAILURE
            int got;
            if (!DeviceIoControl(h, IoctlStoragePredictFailure, null, 0, buf, buf.Length, out got, IntPtr.Zero) || got < buf.Length) return;
            var data = new byte[512];
            Array.Copy(buf, 4, data, 0, 512);
            ReadAtaData(row.Health, BitConverter.ToUInt32(buf, 0) != 0, data);
            row.Source = DiskHealthSource.Ata;
        }

        /// <summary>NVMe 건강 기록(512바이트)을 옮긴다.</summary>
        public static void ReadNvmeLog(DiskHealthInfo d, byte[] log)
        {
            // Bit 1 is the temperature warning: a hot drive is not a failing one, so it is left
            // out; spare, reliability, read-only and backup bits remain.
            d.CriticalWarning = (log[0] & ~0x02) != 0;
            d.SparePct = log[3];
            d.SpareThreshold = log[4];
            d.LifeUsedPct = log[5];
            // A 128-bit count; anything past 64 bits is held at the top.
            ulong low = BitConverter.ToUInt64(log, 160), high = BitConverter.ToUInt64(log, 168);
            d.MediaErrors = high != 0 ? ulong.MaxValue : low;
            d.HasMedia = true;
        }

        /// <summary>ATA SMART 자료(512바이트)에서 대체 · 대기 · 고칠 수 없는 오류 · 연결 오류 수를 옮긴다.</summary>
        public static void ReadAtaData(DiskHealthInfo d, bool predictFailure, byte[] data)
        {
            d.PredictFailure = predictFailure;
            for (int i = 0; i < 30; i++)
            {
                int at = 2 + i * 12;
                byte id = data[at];
                if (id == 0) continue;
                // Only the low four of the six raw bytes are read: some makers pack other counters
                // into the top two, which would read as billions of errors.
                ulong raw = BitConverter.ToUInt32(data, at + 5);
                switch (id)
                {
                    case AtaReallocated: d.Reallocated = raw; d.HasRealloc = true; break;
                    case AtaReportedUncorrect: d.MediaErrors = raw; d.HasMedia = true; break;
                    case AtaPending: d.Pending = raw; break;
                    case AtaUncorrectable: d.Uncorrectable = raw; break;
                    case AtaCrc: d.CrcErrors = raw; break;
                }
            }
        }

        /// <summary>고정 디스크의 드라이브 글자를 물리 디스크 번호별로 모은다. 여러 디스크에 걸친 볼륨은 뺀다.</summary>
        private static Dictionary<int, List<string>> LettersByDisk()
        {
            var map = new Dictionary<int, List<string>>();
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType != DriveType.Fixed) continue;
                string letter = drive.Name.Substring(0, 2).ToUpperInvariant();
                using (var h = CreateFile(@"\\.\" + letter, 0, ShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero))
                {
                    if (h.IsInvalid) continue;
                    var num = new byte[12];                   // STORAGE_DEVICE_NUMBER
                    int got;
                    if (!DeviceIoControl(h, IoctlStorageGetDeviceNumber, null, 0, num, num.Length, out got, IntPtr.Zero)) continue;
                    int disk = (int)BitConverter.ToUInt32(num, 4);
                    List<string> list;
                    if (!map.TryGetValue(disk, out list)) map[disk] = list = new List<string>();
                    list.Add(letter);
                }
            }
            return map;
        }

        private static byte[] Query(SafeFileHandle h, int propertyId, int outSize)
        {
            var query = new byte[12];                         // STORAGE_PROPERTY_QUERY
            Put(query, 0, propertyId);
            var result = new byte[outSize];
            int got;
            if (!DeviceIoControl(h, IoctlStorageQueryProperty, query, query.Length, result, result.Length, out got, IntPtr.Zero)) return null;
            if (got < result.Length) Array.Resize(ref result, got);
            return result;
        }

        private static void Put(byte[] b, int at, int v) { Array.Copy(BitConverter.GetBytes(v), 0, b, at, 4); }

        /// <summary>설명 안의 ASCII 글(0 으로 끝남). 자리가 0 이거나 밖이면 null.</summary>
        private static string Ascii(byte[] b, uint at)
        {
            if (at == 0 || at >= b.Length) return null;
            int end = (int)at;
            while (end < b.Length && b[end] != 0) end++;
            var s = Encoding.ASCII.GetString(b, (int)at, end - (int)at).Trim();
            return s.Length == 0 ? null : s;
        }

        private static string Join(string vendor, string product)
        {
            if (vendor == null) return product;
            return product == null ? vendor : vendor + " " + product;
        }
    }
}
