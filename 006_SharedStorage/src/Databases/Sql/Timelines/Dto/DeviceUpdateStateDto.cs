/*
 * Flat storage form of a DeviceUpdateState, tagged with the key of the timeline it belongs to.
 * DeviceUpdateStateDtoExtensions maps it back to the domain object.
 */
using System.Collections.Concurrent;
using Finkit.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public class DeviceUpdateStateDto
	{
		public string TimelineKey { get; set; }
		public string UpdateKey { get; set; }
		public string UpdateData { get; set; }

		public static DeviceUpdateStateDto CreateFrom(string timelineKey, DeviceUpdateState state)
		{
			// A null state maps to a null DTO, so callers can pass an absent state straight
			// through.
			if (state == null)
			{
				return null;
			}
			var dto = new DeviceUpdateStateDto
			          {
				          TimelineKey = timelineKey,
				          UpdateKey = state.UpdateKey,
				          UpdateData = state.UpdateData
			          };
			return dto;
		}
	}
}
