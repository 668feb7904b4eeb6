using System;

namespace ZALRELIN.Serialization
{
    /// <summary>
    /// A date given as seconds since the Apple reference date, 2001-01-01 00:00:00 UTC.
    /// </summary>
    public class NSDate
    {
        private static readonly DateTime ReferenceDate = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly DateTime date;

        public NSDate(double secondsSinceReferenceDate)
        {
            this.date = ReferenceDate.AddSeconds(secondsSinceReferenceDate);
        }

        internal DateTime Date
        {
            get
            {
                return this.date;
            }
        }

        public override string ToString()
        {
            return this.date.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
