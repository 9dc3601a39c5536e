/*
 * Stores a RandomSequenceRange as two strings. Each bound is written with RandomSequence.Format so
 * that RandomSequenceRangeDtoExtensions can read it back with RandomSequence.Parse.
 */
using System.Collections.Concurrent;
using Finkit.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public class RandomSequenceRangeDto
	{
		public string From { get; set; }
		public string To { get; set; }

		public static RandomSequenceRangeDto CreateFrom(RandomSequenceRange range)
		{
			// A null range gives a null DTO rather than one with empty bounds.
			if (range == null)
			{
				return null;
			}
			var dto = new RandomSequenceRangeDto
			          {
				          From = range.From.Format(),
				          To = range.To.Format(),
			          };
			return dto;
		}
	}
}
