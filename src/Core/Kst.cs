/*
 * Converts instants to Korea Standard Time and renders them in fixed patterns for screens, log
 * lines and file names. The zone is resolved once, and every formatter converts through it with
 * the invariant culture, so the output ignores the machine's own zone and locale.
 */
using System;
using System.Globalization;

namespace PCSolver.Core
{
    // 한국 표준시로 시각을 다룬다.
    public static class Kst
    {
        static readonly TimeZoneInfo Zone = FindZone();

        /// <summary>
        /// Looks the zone up by its Windows id; if that lookup throws, it falls back to a fixed
        /// UTC+9 zone without daylight rules, so later conversions never fail for want of a zone.
        /// </summary>
        static TimeZoneInfo FindZone()
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("Korea Standard Time");
            }
            catch (Exception)
            {
                return TimeZoneInfo.CreateCustomTimeZone("KST", TimeSpan.FromHours(9), "KST", "KST");
            }
        }

        public static DateTimeOffset Now()
        {
            return TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Zone);
        }

        public static string Format(DateTimeOffset t)
        {
            return TimeZoneInfo.ConvertTime(t, Zone).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        public static string FormatShort(DateTimeOffset t)
        {
            var k = TimeZoneInfo.ConvertTime(t, Zone);
            return k.Month.ToString(CultureInfo.InvariantCulture) + "월 " +
                   k.Day.ToString(CultureInfo.InvariantCulture) + "일 " +
                   k.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        public static string FileStamp(DateTimeOffset t)
        {
            // Uses no colons or spaces, so the stamp fits in a file name, and its fixed-width
            // digits make stamps sort by time.
            return TimeZoneInfo.ConvertTime(t, Zone).ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        }

        public static string FormatWithSeconds(DateTimeOffset t)
        {
            return TimeZoneInfo.ConvertTime(t, Zone).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
