/*
 * Holds a device name with its timelines, copying the given sequence into an array once so later
 * reads don't enumerate it again.
 */
using System.Collections.Generic;
using System.Linq;


namespace Shared.Storage.Reporting.CommonQueries
{
	public class CommonReportDevice
	{
		public string DeviceName { get; private set; }
		public CommonReportTimeline[] Timelines { get; private set; }

		public CommonReportDevice(string deviceName, IEnumerable<CommonReportTimeline> timelines)
		{
			DeviceName = deviceName;
			Timelines = timelines.ToArray();
		}
	}
}
