/*
 * Converts event-log data into small records: bugcheck text into a code and four parameters,
 * application error and hang events into AppFailRecord, hardware events by id into
 * HardwareErrorRecord, and a power-loss value into PowerLossRecord. Event properties arrive as an
 * object list read by position. A missing, null or out-of-range position gives a null field
 * instead of an error. Text fields are trimmed and then length-limited or validated, and the
 * parsers other than ParseWhea return null when a required value cannot be read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PCSolver.Core.Parse
{
    public sealed class BugCheckRecord
    {
        public DateTime AtUtc;
        public uint Code;
        public ulong[] Params;
    }

    public sealed class AppFailRecord
    {
        public DateTime AtUtc;
        public AppFailKind Kind;
        public string Exe;
        public string Module;
        public string AppVersion;
        public string ModuleVersion;
        public string ExceptionCode;
        public string Path;
    }

    public sealed class HardwareErrorRecord
    {
        public DateTime AtUtc;
        public int EventId;
        public string Component;
        public bool Fatal;
    }

    public sealed class PowerLossRecord
    {
        public DateTime AtUtc;
        public uint BugcheckCode;
    }

    public static class CrashRecords
    {
        /// <summary>
        /// Needs a code of up to 8 hex digits and exactly four parameters of up to 16 hex digits,
        /// each prefixed with 0x, inside parentheses, as in "0x1a (0x10, 0x0, 0x1, 0x2)". Any other
        /// text around it fails the match.
        /// </summary>
        private static readonly Regex BugCheckRx = new Regex(
            @"^\s*0x([0-9a-f]{1,8})\s*\(\s*0x([0-9a-f]{1,16})\s*,\s*0x([0-9a-f]{1,16})\s*,\s*0x([0-9a-f]{1,16})\s*,\s*0x([0-9a-f]{1,16})\s*\)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static BugCheckRecord ParseBugCheck(DateTime atUtc, string firstProperty)
        {
            if (string.IsNullOrWhiteSpace(firstProperty)) return null;
            var m = BugCheckRx.Match(firstProperty);
            if (!m.Success) return null;
            if (!uint.TryParse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint code))
                return null;
            var ps = new ulong[4];
            for (int i = 0; i < 4; i++)
            {
                if (!ulong.TryParse(m.Groups[2 + i].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ps[i]))
                    return null;
            }
            return new BugCheckRecord { AtUtc = atUtc, Code = code, Params = ps };
        }

        private static readonly HashSet<int> CorrectedIds = new HashSet<int> { 17, 19, 47 };
        private static readonly HashSet<int> FatalIds = new HashSet<int> { 18, 20, 41 };

        public static AppFailRecord ParseAppError(DateTime atUtc, IList<object> props)
        {
            // Property 0 gives the program, with its directory dropped, and without it there is no
            // record. The other positions read are 1 for the app version, 3 for the module, 4 for
            // the module version, 6 for the exception code and 10 for the path.
            string exe = FileNameOnly(PropText(props, 0));
            if (exe == null) return null;
            return new AppFailRecord
            {
                AtUtc = atUtc,
                Kind = AppFailKind.Crash,
                Exe = exe,
                Module = FileNameOnly(PropText(props, 3)),
                AppVersion = Short(PropText(props, 1)),
                ModuleVersion = Short(PropText(props, 4)),
                ExceptionCode = HexCode(PropText(props, 6)),
                Path = PathText(PropText(props, 10))
            };
        }

        /// <summary>
        /// Hang events read the program from position 0, the version from 1 and the path from 5.
        /// The module fields and the exception code stay null.
        /// </summary>
        public static AppFailRecord ParseAppHang(DateTime atUtc, IList<object> props)
        {
            string exe = FileNameOnly(PropText(props, 0));
            if (exe == null) return null;
            return new AppFailRecord
            {
                AtUtc = atUtc,
                Kind = AppFailKind.Hang,
                Exe = exe,
                Module = null,
                AppVersion = Short(PropText(props, 1)),
                Path = PathText(PropText(props, 5))
            };
        }

        /// <summary>
        /// Cuts versions longer than 60 characters down to 60, and blank text gives null.
        /// </summary>
        private static string Short(string s)
        {
            if (s == null) return null;
            s = s.Trim();
            if (s.Length == 0) return null;
            return s.Length > 60 ? s.Substring(0, 60) : s;
        }

        /// <summary>
        /// Normalises to lowercase with a 0x prefix, so "0XAb12" gives "0xab12". Empty text, more
        /// than 16 digits or any non-hex character gives null.
        /// </summary>
        private static string HexCode(string s)
        {
            if (s == null) return null;
            s = s.Trim();
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s.Substring(2);
            if (s.Length < 1 || s.Length > 16) return null;
            foreach (char c in s)
                if (!Uri.IsHexDigit(c)) return null;
            return "0x" + s.ToLowerInvariant();
        }

        private static string PathText(string s)
        {
            if (s == null) return null;
            s = s.Trim();
            // Paths longer than 400 characters are dropped entirely, not cut.
            return s.Length == 0 || s.Length > 400 ? null : s;
        }

        public static HardwareErrorRecord ParseWhea(DateTime atUtc, int eventId, IList<object> props)
        {
            // Ids without a listed component keep a null Component.
            string component = null;
            switch (eventId)
            {
                case 17: case 20: component = "PCI Express 장치(그래픽카드 · 확장 장치 연결 부분)"; break;
                case 18: case 19: component = "프로세서(CPU)"; break;
            }
            // Fatal is true only for ids 18, 20 and 41.
            return new HardwareErrorRecord
            {
                AtUtc = atUtc,
                EventId = eventId,
                Component = component,
                Fatal = FatalIds.Contains(eventId)
            };
        }

        public static PowerLossRecord ParseKernelPower41(DateTime atUtc, IList<object> props)
        {
            if (props == null || props.Count < 1 || props[0] == null) return null;
            var raw = props[0];
            ulong code;
            // Each boxed type is unboxed as its exact type, because unboxing to a different
            // numeric type throws. Signed values are checked for a negative sign first.
            if (raw is uint) code = (uint)raw;
            else if (raw is int) { if ((int)raw < 0) return null; code = (uint)(int)raw; }
            else if (raw is long) { if ((long)raw < 0) return null; code = (ulong)(long)raw; }
            else if (raw is ulong) code = (ulong)raw;
            else if (raw is ushort) code = (ushort)raw;
            else if (raw is short) { if ((short)raw < 0) return null; code = (ushort)(short)raw; }
            else if (raw is byte) code = (byte)raw;
            else
            {
                string s = raw.ToString().Trim();
                if (s.Length == 0) return null;
                // Text is read as hex after a 0x prefix, otherwise as plain digits under
                // NumberStyles.None, so "-5" or "1,000" give null.
                if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    if (!ulong.TryParse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)) return null;
                }
                else if (!ulong.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out code)) return null;
            }
            // Values are held as ulong so that anything above uint.MaxValue, such as a long
            // 5000000000, is rejected instead of wrapped.
            if (code > uint.MaxValue) return null;
            return new PowerLossRecord { AtUtc = atUtc, BugcheckCode = (uint)code };
        }

        private static string PropText(IList<object> props, int index)
        {
            if (props == null || index < 0 || index >= props.Count || props[index] == null) return null;
            return props[index].ToString();
        }

        private static string FileNameOnly(string s)
        {
            if (s == null) return null;
            s = s.Trim();
            // Either separator counts, so "C:\dir/app.exe" gives "app.exe".
            int cut = Math.Max(s.LastIndexOf('\\'), s.LastIndexOf('/'));
            if (cut >= 0) s = s.Substring(cut + 1);
            s = s.Trim();
            return s.Length == 0 ? null : s;
        }
    }
}
