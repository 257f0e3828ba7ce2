/*
 * Reads and writes the 12-byte StartupApproved value. IsDisabled tests a value, BuildDisabled
 * makes a disabled value stamped with a time, and ToHex and FromHex turn bytes into uppercase hex
 * text and back.
 */
using System;

namespace PCSolver.Core.Parse
{
    /// <summary>
    ///     윈도우가 "시작 프로그램을 껐다"를 기록하는 12바이트 값(HKCU\…\StartupApproved\Run).
    /// </summary>
    public static class StartupApproved
    {
        public const int ValueLength = 12;

        public static bool IsDisabled(byte[] data)
        {
            // Only the low bit of the first byte counts, so 0x03 gives true and 0x02 gives false.
            // A null or empty value counts as not disabled.
            return data != null && data.Length > 0 && (data[0] & 0x01) == 0x01;
        }

        /// <summary>
        ///     DWORD 3 + 꺼진 날짜(FILETIME UTC). 날짜를 못 바꾸면 0 을 넣는다.
        /// </summary>
        public static byte[] BuildDisabled(DateTime utcNow)
        {
            var data = new byte[ValueLength];
            data[0] = 0x03;
            long ft;
            // ToFileTimeUtc throws for times before 1601, so such a time leaves the date bytes
            // zero instead of failing.
            try { ft = utcNow.ToFileTimeUtc(); }
            catch (ArgumentOutOfRangeException) { ft = 0; }
            // Bytes 1-3 stay zero, and the eight FILETIME bytes fill offsets 4-11 in the machine's
            // byte order.
            Array.Copy(BitConverter.GetBytes(ft), 0, data, 4, 8);
            return data;
        }

        /// <summary>대문자 HEX, 공백 없이.</summary>
        public static string ToHex(byte[] data)
        {
            if (data == null) return "";
            var sb = new System.Text.StringBuilder(data.Length * 2);
            foreach (byte b in data) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        ///     HEX 문자열 → 바이트. 길이가 홀수거나 너무 길거나 잘못된 글자가 섞이면 null.
        /// </summary>
        public static byte[] FromHex(string hex, int maxBytes)
        {
            // An empty string passes this check and yields an empty array, not null.
            if (hex == null || hex.Length % 2 != 0 || hex.Length / 2 > maxBytes) return null;
            var data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                int hi = HexVal(hex[2 * i]), lo = HexVal(hex[2 * i + 1]);
                if (hi < 0 || lo < 0) return null;
                data[i] = (byte)(hi * 16 + lo);
            }
            return data;
        }

        private static int HexVal(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }
    }
}
