/*
 * Static helpers for date arithmetic, ISO 8601 formatting, JSON timestamp parsing and calendar
 * boundaries. The non-nullable ToSqlString overloads cast to their nullable twins, so a null check
 * and quoting are done in one place. GetDateDuration uses GetMaxTime and GetMinTime to clip a time
 * range to one calendar day. The two parse methods turn local-looking text into UTC values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ManicTime.Client.Win.Migrator.Infrastructure
{
    public static class DateTimeHelper
    {
        /// <summary>
        /// FFFFFFF prints up to seven fraction digits and drops trailing zeros. K prints the offset
        /// of a DateTimeOffset, "Z" for a UTC DateTime, and nothing for an Unspecified one.
        /// </summary>
        private const string Iso8601Format = "yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFFFFFK";

        public static DateTime GetMinTime(DateTime time1, DateTime time2)
        {
            return time1 < time2 ? time1 : time2;
        }

        public static DateTime GetMaxTime(DateTime time1, DateTime time2)
        {
            return time1 > time2 ? time1 : time2;
        }

        public static DateTimeOffset CreateDateTimeOffset(DateTime localTime, DateTime utcTime)
        {
            // The offset is local minus UTC, so 10:00 local with 08:00 UTC gives +02:00.
            // DateTimeOffset throws if this offset is not whole minutes, is beyond ±14 hours, or
            // disagrees with a UTC or Local Kind on localTime.
            return new DateTimeOffset(localTime, localTime - utcTime);
        }

        public static string FormatIso8601(this DateTimeOffset time)
        {
            return time.ToString(Iso8601Format, CultureInfo.InvariantCulture);
        }

        public static string ToSqlString(this DateTime time)
        {
            return ((DateTime?)time).ToSqlString();
        }

        public static string ToSqlString(this DateTime? time)
        {
            if (time == null)
                throw new ArgumentException("time");

            // The single quotes make the text a SQL string literal. Invariant culture keeps the
            // digits and separators the same on every machine.
            return FormattableString.Invariant($"'{time.Value.ToString(Iso8601Format, CultureInfo.InvariantCulture)}'");
        }

        public static string ToSqlString(this DateTimeOffset time)
        {
            return ((DateTimeOffset?) time).ToSqlString();
        }

        public static string ToSqlString(this DateTimeOffset? time)
        {
            if (time == null)
                throw new ArgumentException("time");

            return FormattableString.Invariant($"'{time.Value.ToString(Iso8601Format, CultureInfo.InvariantCulture)}'");
        }

        public static DateTime ParseJsonDateTime(this string time)
        {
            // The exact pattern, with no offset, is tried first. AssumeLocal plus
            // AdjustToUniversal converts the text from the machine's zone to a UTC-kind value.
            // DateTime.Parse handles other shapes, such as a trailing Z or offset, and throws if
            // neither succeeds.
            return DateTime.TryParseExact(
                            time,
                            "yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFFFFF",
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal,
                            out var parsedTime) ? parsedTime : DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal);
        }

        public static DateTimeOffset ParseJsonDateTimeOffset(this string time)
        {
            // The same two-step parse gives a DateTimeOffset whose offset is zero.
            return DateTimeOffset.TryParseExact(
                            time,
                            "yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFFFFF",
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal,
                            out var parsedTime) ? parsedTime : DateTimeOffset.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal);
        }

        public static TimeSpan GetDateDuration(this DateTime date, DateTime startTime, DateTime endTime)
        {
            var dateStart = date.Date;
            var start = GetMaxTime(dateStart, startTime);

            // The day runs from midnight to the next midnight. For a range from 22:00 the day
            // before to 03:00 on the day, the result is 03:00 minus 00:00, which is 3 hours.
            return GetMinTime(dateStart.AddDays(1), endTime) - start;
        }

        public static IEnumerable<DateTime> GetDatesBetween(DateTime start, DateTime end, DayOfWeek[] daysOfWeek)
        {
            var endDate = end.Date;
            // The end date is excluded. A null daysOfWeek lets every day through.
            for (var time = start.Date; time < endDate; time = time.AddDays(1))
                if (daysOfWeek == null || daysOfWeek.Contains(time.DayOfWeek))
                    yield return time;
        }

        public static DateTime GetWeekFirstDate(this DateTime date, DayOfWeek firstDayOfWeek)
        {
            if (firstDayOfWeek == date.DayOfWeek)
                return date.Date;

            // DayOfWeek counts from Sunday as 0. With Monday as the first day, a Sunday gives
            // 7-(1-0)=6 days back and a Wednesday gives 3-1=2.
            var days = firstDayOfWeek > date.DayOfWeek ? 7 - (firstDayOfWeek - date.DayOfWeek) : date.DayOfWeek - firstDayOfWeek;

            return date.AddDays(-days).Date;
        }

        public static DateTime GetMonthFirstDate(this DateTime date)
        {
            // The time of day and the Kind are dropped.
            return new DateTime(date.Year, date.Month, 1);
        }

        public static DateTimeOffset GetMonthFirstDate(this DateTimeOffset date)
        {
            // The new DateTime has Unspecified Kind. Its implicit conversion takes the machine's
            // local offset, not the input's offset.
            return new DateTime(date.Year, date.Month, 1);
        }

        public static DateTime GetYearFirstDate(this DateTime date)
        {
            return new DateTime(date.Year, 1, 1);
        }
    }
}
