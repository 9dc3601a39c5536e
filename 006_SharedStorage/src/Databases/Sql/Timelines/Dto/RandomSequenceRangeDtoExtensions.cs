/*
 * Rebuilds a RandomSequenceRange by parsing both stored string bounds with RandomSequence.Parse,
 * the reverse of RandomSequenceRangeDto.CreateFrom.
 */
using System.Collections.Concurrent;
using Finkit.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public static class RandomSequenceRangeDtoExtensions
	{
		public static RandomSequenceRange CreateRandomSequenceRange(this RandomSequenceRangeDto dto)
		{
			// A null DTO yields a null range.
			if (dto == null)
			{
				return null;
			}
			var randomSequenceRange = new RandomSequenceRange(
				RandomSequence.Parse(dto.From),
				RandomSequence.Parse(dto.To)
			);
			return randomSequenceRange;
		}
	}
}
