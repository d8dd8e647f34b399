/*
 * Parses date strings whose digit fields sit at fixed character offsets: year at 0 to 3, month at
 * 5 to 6, day at 8 to 9, and time fields at 11, 14 and 17. The separator characters between fields
 * are never checked. Two parsers signal failure with null and one with DateTime.MinValue.
 */
using System;

namespace ObvoFen.Common {
    public static class StringExtender {

        /// <summary>
        /// Any exception from Substring, int.Parse or the DateTime constructor, such as a null or
        /// too-short string or a month of 13, gives null. Characters past offset 18 are ignored
        /// unless the length is exactly 23, when the three digits at 20 to 22 are added as
        /// milliseconds.
        /// </summary>
        public static DateTime? ParseTimeStampFormat(this string timeStamp) {
            DateTime? result;
            try {
                result = new DateTime(int.Parse(timeStamp.Substring(0, 4)),   // year
                                                               int.Parse(timeStamp.Substring(5, 2)),   // month
                                                               int.Parse(timeStamp.Substring(8, 2)),   // day
                                                               int.Parse(timeStamp.Substring(11, 2)),   // hour
                                                               int.Parse(timeStamp.Substring(14, 2)),   // minute
                                                               int.Parse(timeStamp.Substring(17, 2))    // second
                                );
                if (timeStamp.Length == 23) {
                    result = result.Value.AddMilliseconds(int.Parse(timeStamp.Substring(20, 3)));
                }
            }
            catch {
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Reads only the first ten characters, so a longer string that starts with a date also
        /// parses; failure gives null.
        /// </summary>
        public static DateTime? ParseDateFileName(this string dateStamp) {
            DateTime? result;
            try {
                result = new DateTime(int.Parse(dateStamp.Substring(0, 4)),       // year
                                                               int.Parse(dateStamp.Substring(5, 2)),   // month
                                                               int.Parse(dateStamp.Substring(8, 2))    // day
                                );
            }
            catch {
                result = null;
            }
            return result;

        }


        /// <summary>
        /// Uses the same layout as ParseTimeStampFormat without milliseconds, but failure returns
        /// DateTime.MinValue, so callers must test for that value rather than null.
        /// </summary>
        public static DateTime ParseReportMessageDate(this string dateStamp) {
            try {
                return new DateTime(int.Parse(dateStamp.Substring(0, 4)),       // year
                                                               int.Parse(dateStamp.Substring(5, 2)),   // month
                                                               int.Parse(dateStamp.Substring(8, 2)),   // day
                                                               int.Parse(dateStamp.Substring(11, 2)),   // hour
                                                               int.Parse(dateStamp.Substring(14, 2)),   // minute
                                                               int.Parse(dateStamp.Substring(17, 2))    // second
                                );
            }
            catch {
                // invalid date/time
                return DateTime.MinValue;
            }
        }
    }
}
