/*
 * Describes a query over an hour table. The lookup key is the time grouping plus the hour sign,
 * and the key has value equality so it can be used in hash collections. The From and To hours are
 * not part of the key.
 */
using System;
using Finkit.ManicTime.Shared;
using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.Reporting.CommonQueries
{
	public class TableHourQuery
	{
		public TableHourQueryKey Key { get; }
		public Hour? From { get; }
		public Hour? To { get; }

		public TableHourQuery(ActivityReportTimeGrouping timeGrouping, string hourSign, Hour? from, Hour? to)
		{
			Key = new TableHourQueryKey(timeGrouping, hourSign);
			From = from;
			To = to;
		}
	}

	public class TableHourQueryKey
	{
		public const string NoSign = "";
		public const string MinusSign = "-";

		public ActivityReportTimeGrouping TimeGrouping { get; }
		public string HourSign { get; }

		public TableHourQueryKey(ActivityReportTimeGrouping timeGrouping, string hourSign)
		{
			TimeGrouping = timeGrouping;
			HourSign = hourSign;
		}

		/// <summary>
		/// Compares by grouping and sign. Two null signs count as equal.
		/// </summary>
		protected bool Equals(TableHourQueryKey other)
			=> other != null && TimeGrouping == other.TimeGrouping && string.Equals(HourSign, other.HourSign);

		public override int GetHashCode()
		{
			unchecked
			{
				// Example: grouping value 2 with a null sign gives 794. Unchecked lets the
				// multiply wrap instead of throwing.
				return ((int)TimeGrouping * 397) ^ (HourSign != null ? HourSign.GetHashCode() : 0);
			}
		}

		/// <summary>
		/// An object of any other type, or null, compares unequal.
		/// </summary>
		public override bool Equals(object obj) => Equals(obj as TableHourQueryKey);
	}
}
