/*
 * Extension methods convert between seconds since the Unix epoch and DateTime, and turn a DateTime
 * into fixed-width, zero-padded strings for logs, timestamps, file names and reports. ToDateStamp
 * takes month abbreviations from the invariant culture, so its month text does not depend on the
 * machine's language.
 */
using System;
using System.Globalization;

namespace ObvoFen.Common
{
    public static class UInt32Extender
    {
        /// <summary>
        /// Adds the seconds to midnight of the epoch. The result has an Unspecified kind, so no
        /// time zone is applied; for example, 86400 gives exactly one day after the epoch.
        /// </summary>
        public static System.DateTime UInt32ToUnixDate(this uint longDate)
        {
            return new DateTime(1970, 1, 1).AddSeconds(longDate);
        }
    }
    public static class DateExtender
    {
        /// <summary>
        /// Keeps only the time of day. For example, 9:05:03 and 7 ms gives 09:05:03.007.
        /// </summary>
        public static string ToLogTimeFormat(this DateTime date)
        {
            return string.Format("{0:d2}:{1:d2}:{2:d2}.{3:d3}",
                date.Hour,
                date.Minute,
                date.Second,
                date.Millisecond);
        }

        public static string ToTimeStampFormat(this DateTime timeStamp)
        {
            return string.Format("{0:d4}-{1:d2}-{2:d2} {3:d2}:{4:d2}:{5:d2}.{6:d3}",
                timeStamp.Year,
                timeStamp.Month,
                timeStamp.Day,
                timeStamp.Hour,
                timeStamp.Minute,
                timeStamp.Second,
                timeStamp.Millisecond);
        }

        /// <summary>
        /// Reverses UInt32ToUnixDate. The cast truncates toward zero, so fractional seconds are
        /// lost, and times before the epoch give negative values.
        /// </summary>
        public static long ToPosixDate(this DateTime date)
        {
            return (long)(date - new System.DateTime(1970, 1, 1)).TotalSeconds;
        }

        public static string ToDateStamp(this DateTime date)
        {
            // Month runs from 1 to 12, so Month - 1 indexes the zero-based abbreviation array.
            return string.Format("{0:d2}/{1:s}/{2:d4}",
                date.Day,
                CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedMonthNames[date.Month - 1],
                date.Year);
        }

        /// <summary>
        /// Puts the year first with fixed widths, so names sort by date as plain text.
        /// </summary>
        public static string ToDateFileName(this DateTime date)
        {
            return string.Format("{0:d4}.{1:d2}.{2:d2}",
                date.Year,
                date.Month,
                date.Day);
        }

        public static string ToDateTimeFileName(this DateTime date)
        {
            return string.Format("{0:d4}.{1:d2}.{2:d2}.{3:d2}.{4:d2}",
                date.Year,
                date.Month,
                date.Day,
                date.Hour,
                date.Minute);
        }

        public static string ToReportFormat(this DateTime date)
        {
            return string.Format("{0:d2}/{1:d2}/{2:d4}-{3:d2}.{4:d2}.{5:d2}",
                date.Day,
                date.Month,
                date.Year,
                date.Hour,
                date.Minute,
                date.Second);
        }

        /// <summary>
        /// Has the same fields as ToReportFormat, but puts the year first and separates every field
        /// with a dot.
        /// </summary>
        public static string ToReportMessage(this DateTime date)
        {
            return string.Format("{0:d4}.{1:d2}.{2:d2}.{3:d2}.{4:d2}.{5:d2}",
                date.Year,
                date.Month,
                date.Day,
                date.Hour,
                date.Minute,
                date.Second);
        }
    }
}
