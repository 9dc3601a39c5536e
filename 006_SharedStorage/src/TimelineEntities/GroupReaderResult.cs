/*
 * Holds the groups and folders read for one timeline, each keyed by its integer id.
 */
using System.Collections.Generic;
using Shared.Storage.Reporting;

namespace Shared.Storage.TimelineEntities
{
    public class GroupReaderResult
    {
        public IDictionary<int, ReportGroup> Groups { get; } = new Dictionary<int, ReportGroup>();
        public IDictionary<int, ReportFolder> Folders { get; } = new Dictionary<int, ReportFolder>();
    }
}
