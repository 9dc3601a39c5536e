using System;
using System.Collections.Concurrent;
using Finkit.ManicTime.Shared;
using Shared.Storage.Databases;

namespace Shared.Storage.DatabaseRegistry
{
	/// <summary>
	/// Immutable registry row. Timestamp is the concurrency token a caller must pass back to update
	/// or delete it.
	/// </summary>
	public class DatabaseRegistryEntry
	{
		/// <summary>
		/// Key.
		/// </summary>
		public string Key { get; }

		/// <summary>
		/// Value.
		/// </summary>
		public string Value { get; }

		/// <summary>
		/// Timestamp.
		/// </summary>
		public RandomSequence Timestamp { get; }

		/// <summary>
		/// Updated UTC time.
		/// </summary>
		public DateTime UpdatedUtcTime { get; }

		/// <summary>
		/// Initializes new instance of database registry entry.
		/// </summary>
		/// <param name="key">Key.</param>
		/// <param name="value">Value.</param>
		/// <param name="timestamp">Timestamp.</param>
		/// <param name="updatedUtcTime">Updated UTC time.</param>
		public DatabaseRegistryEntry(string key, string value, RandomSequence timestamp, DateTime updatedUtcTime)
		{
			Key = key;
			Value = value;
			Timestamp = timestamp;
			UpdatedUtcTime = updatedUtcTime;
		}
	}
}
