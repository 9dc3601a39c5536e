/*
 * Accumulates pending property sets and deletes as an immutable value. Each Set or Delete returns
 * a new instance built through the private constructor.
 */
namespace Shared.Storage.Timelines
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Finkit.ManicTime.Shared.Helpers;

    public class TimelinePropertyUpdates
    {
        public TimelineProperty[] Sets { get; }
        public string[] Deletes { get; }

        private TimelinePropertyUpdates(
            IEnumerable<TimelineProperty> sets,
            IEnumerable<string> deletes)
        {
            // Deletes are deduplicated case-insensitively, and null input becomes an empty array.
            Deletes = deletes?.Distinct(StringComparer.OrdinalIgnoreCase).ToArray() ?? new string[] { };
            // Sets are grouped by name ignoring case, and a group whose name is also deleted is
            // dropped. Within a group the last item wins, so Set("Color","red") followed by
            // Set("color","blue") leaves a single "color"="blue".
            Sets = sets?
                    .GroupBy(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase)
                    .Where(g => !Deletes.Any(d => d.EqualsIgnoringCase(g.Key)))
                    .Select(g => g.Last())
                    .ToArray()
                ?? new TimelineProperty[] { };
        }

        public TimelinePropertyUpdates Set(string name, string value, bool isPublic)
        {
            var s = Sets.AppendItem(TimelineProperty.Create(name, value, isPublic));
            // The name is removed from Deletes first; otherwise the constructor would filter out
            // the property just appended.
            var d = Deletes.Where(x => !x.EqualsIgnoringCase(name));
            return new TimelinePropertyUpdates(s, d);
        }

        public TimelinePropertyUpdates Delete(string name)
        {
            // The name leaves Sets and joins Deletes, so a later delete cancels an earlier set of
            // the same name.
            var s = Sets.Where(x => !x.Name.EqualsIgnoringCase(name));
            var d = Deletes.AppendItem(name);
            return new TimelinePropertyUpdates(s, d);
        }

        public static readonly TimelinePropertyUpdates Empty = new TimelinePropertyUpdates(null, null);
    }
}
