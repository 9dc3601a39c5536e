/*
 * Adds a shortcut that recolors many groups through GroupService in one call.
 */
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema.Operations;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.TimelineEntities
{
    public static class GroupServiceExtensions
    {
        public static Task<TimelineEntityUpdateResult> ChangeGroupColorAsync(this GroupService groupService, Timeline timeline, int[] groupIds, string newColor, CancellationToken cancellationToken)
        {
            var updateValues = new EntityValues(ChangeLogSchemaOperations.Group(timeline.Schema.Type.Name).ChangeColor(newColor));
            // Every id maps to the single EntityValues built above. A repeated id in groupIds
            // makes ToDictionary throw ArgumentException, and an empty array passes on an empty
            // dictionary.
            return groupService.UpdateGroupsAsync(timeline, groupIds.ToDictionary(id => id, _ => updateValues), cancellationToken);
        }
    }
}
