/*
 * Squashes a list of changes, all of one entity type, into at most one change per entity id. Only
 * each entity's first and last change are combined. Every squashed result gets a fresh id derived
 * from the previous one.
 */
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Storage.Timelines.ChangeLogs
{
	public static class ChangeExtensions
	{
		public static IEnumerable<Change> Squash(this IList<Change> changes)
		{
			if (!changes.Any())
			{
				return Enumerable.Empty<Change>();
			}

			var entityTypes = changes.Select(c => c.EntityType).Distinct().ToArray();

			if (entityTypes.Length > 1)
			{
				throw new InvalidOperationException("Only changes of single entity type can be squashed. Entity types found: " + string.Join(", ", entityTypes));
			}

			// Seeds the id counter from one below the first change's sequence. The grouping runs
			// lazily, so currentChangeId is updated as the result is enumerated.
			var currentChangeId = new RandomSequence(changes.First().ChangeId.Sequence - 1, 0);

			return changes
				.GroupBy(c => c.EntityId)
				.Select(g =>
				{
					var first = g.First();
					var last = g.Last();

					// An entity with a single change passes through unchanged, and its id becomes
					// the current id.
					if (first == last)
					{
						currentChangeId = first.ChangeId;
						return first;
					}

					var change = first.SquashWith(currentChangeId.Next(), last);
					currentChangeId = change?.ChangeId ?? currentChangeId;

					return change;
				})
				.Where(c => c != null);
		}
	}
}
