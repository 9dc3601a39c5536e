/*
 * Immutable first/last active time pair; both are null when no timelines matched or no activity
 * was found.
 */
using System;

namespace Shared.Storage.Reporting.ReportQueries.FirstLastActiveTime
{
	public class GetFirstLastActiveTime
	{
		public DateTime? FirstActiveTime { get; }
		public DateTime? LastActiveTime { get; }

		public GetFirstLastActiveTime(DateTime? firstActiveTime, DateTime? lastActiveTime)
		{
			this.FirstActiveTime = firstActiveTime;
			this.LastActiveTime = lastActiveTime;
		}
	}
}
