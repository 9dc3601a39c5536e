/*
 * Turns a stored DeviceUpdateStateDto back into a DeviceUpdateState from its update key and data,
 * leaving out the timeline key.
 */
using System.Collections.Concurrent;
using Finkit.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines.Dto
{
	public static class DeviceUpdateStateDtoExtensions
	{
		public static DeviceUpdateState CreateDeviceUpdateState(this DeviceUpdateStateDto dto)
		{
			// Null in, null out, matching DeviceUpdateStateDto.CreateFrom.
			if (dto == null)
			{
				return null;
			}
			return new DeviceUpdateState(dto.UpdateKey, dto.UpdateData);
		}
	}
}
