/*
 * Holds what GroupListReader assembles: group lists, groups and folders, each in a dictionary
 * keyed by its own id that starts empty and is filled in place.
 */
using System.Collections.Generic;

using Shared.Storage.Reporting;

namespace Shared.Storage.TimelineEntities
{
	public class GroupListReaderResult
	{
		public IDictionary<int, ReportGroup> Groups { get; } = new Dictionary<int, ReportGroup>();

		public IDictionary<int, ReportGroupList> GroupLists { get; } = new Dictionary<int, ReportGroupList>();

		public IDictionary<int, ReportFolder> Folders { get; } = new Dictionary<int, ReportFolder>();
	}
}
