/*
 * Holds a time span whose start and end share one UTC offset. It converts to and from an entity
 * field named "timeInterval", stored as a dictionary holding the start and a duration in whole
 * seconds. The private constructor rejects reversed spans and mixed offsets. CreateValidOrNull
 * instead fits the end to the start's offset, and returns null when the span is still reversed.
 */
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Shared.Storage.Timelines.ChangeLogs
{
	public class ActivityTimeInterval
	{
		public static readonly string FieldName = "timeInterval";

		public DateTimeOffset Start { get; }
		public DateTimeOffset End { get; }
		public DateTime StartLocal { get; }
		public DateTime EndLocal { get; }
		public TimeSpan Offset { get; }

		private ActivityTimeInterval(DateTimeOffset start, DateTimeOffset end)
		{
			// The comparison is by instant, so offsets do not matter here.
			if (start > end)
			{
				throw new ArgumentException($"End cannot be before start. Start is '{start}', end is '{end}'.");
			}

			if (start.Offset != end.Offset)
			{
				throw new ArgumentException($"Start and end offsets must be same. Start is '{start}', end is '{end}'.");
			}

			// Start and End pass through RemoveMilliseconds, but StartLocal and EndLocal take the
			// raw wall-clock DateTime, so the local pair can differ from them below one second.
			Start = start.RemoveMilliseconds();
			StartLocal = start.DateTime;
			End = end.RemoveMilliseconds();
			EndLocal = end.DateTime;
			Offset = start.Offset;
		}

		public KeyValuePair<string, object> CreateFieldValue()
		{
			var timeInterval = new ReadOnlyDictionary<string, object>(new Dictionary<string, object>
			{
				{ "start", Start },
				{ "duration", Convert.ToInt32((End - Start).TotalSeconds) },
			});

			return new KeyValuePair<string, object>(FieldName, timeInterval);
		}

		public static ActivityTimeInterval CreateValidOrNull(DateTimeOffset start, DateTimeOffset end)
		{
			if (start.Offset != end.Offset)
			{
				// Keeps the end's wall-clock fields but gives it the start's offset. An end of
				// 12:00 +02:00 with a start offset of +01:00 becomes 12:00 +01:00, which is an
				// hour later as an instant.
				end = new DateTimeOffset(end.Year, end.Month, end.Day, end.Hour, end.Minute, end.Second, end.Millisecond, start.Offset);
			}

			if (start > end)
			{
				return null;
			}

			return new ActivityTimeInterval(start, end);
		}

		public static ActivityTimeInterval Get(EntityValues entityValues)
		{
			var interval = GetOrNull(entityValues);
			if (interval == null)
			{
				throw new InvalidOperationException("Entity values do not contain time interval.");
			}

			return interval;
		}

		public static ActivityTimeInterval GetOrNull(EntityValues entityValues)
		{
			var timeInterval = entityValues.GetValueOrDefault<IDictionary<string, object>>(FieldName);

			if (timeInterval == null)
			{
				return null;
			}

			var timeIntervalEntityValues = new EntityValues(timeInterval);

			var offset = timeIntervalEntityValues.GetValue<DateTimeOffset>("start");
			var duration = timeIntervalEntityValues.GetValue<int>("duration");
			// AddSeconds keeps the start's offset, so the constructor's offset check passes.
			var end = offset.AddSeconds(duration);

			return new ActivityTimeInterval(offset, end);
		}

		public bool LocalTimesIntersectWith(ActivityTimeInterval interval)
		{
			// Compares wall-clock times and ignores offsets. The comparisons are strict, so
			// intervals that only touch (one ends at 10:00, the next starts at 10:00) do not
			// intersect.
			return EndLocal > interval.StartLocal && StartLocal < interval.EndLocal;
		}
	}
}
