namespace System
{
    public static class DateTimeUtils
    {
        private static readonly DateTime Epoch1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Seconds since 1970-01-01 UTC; times before it give 0.
        /// </summary>
        public static double ToEpoch1970(this DateTime time)
        {
            DateTime utc = time.Kind == DateTimeKind.Utc ? time : time.ToUniversalTime();
            if (utc <= Epoch1970)
            {
                return 0;
            }
            return (utc - Epoch1970).TotalSeconds;
        }

        /// <summary>
        /// The local time of a count of seconds since 1970-01-01 UTC.
        /// </summary>
        public static DateTime DateTimeFrom1970(this double secondsSince1970)
        {
            if (double.IsNaN(secondsSince1970) || secondsSince1970 <= 0)
            {
                return Epoch1970.ToLocalTime();
            }
            double maxSeconds = (DateTime.MaxValue.AddDays(-1) - Epoch1970).TotalSeconds;
            return Epoch1970.AddSeconds(Math.Min(secondsSince1970, maxSeconds)).ToLocalTime();
        }

        public static bool CheckIsValidFileTime(this DateTime time)
        {
            if (time == default(DateTime))
            {
                return false;
            }
            DateTime utc = time.Kind == DateTimeKind.Utc ? time : time.ToUniversalTime();
            return utc > Epoch1970 && utc.Year < 9999;
        }
    }
}
