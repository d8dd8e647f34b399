/*
 * Converts a Unix time in seconds to a DateTime of unspecified kind.
 */
using System;

namespace ObvoFen.Common
{
    public static class LongExtender
    {
        public static DateTime PosixToDateTime(this long longDate)
        {
            return new DateTime(1970, 1, 1).AddSeconds(longDate);
        }
    }
}
