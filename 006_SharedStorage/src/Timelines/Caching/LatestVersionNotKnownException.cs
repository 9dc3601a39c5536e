/*
 * Exception type with the usual constructors, including the serialization one; TimelineCache
 * catches it while refreshing a single timeline and retries a limited number of times.
 */
using System;
using System.Runtime.Serialization;

namespace Shared.Storage.Timelines.Caching
{
	[Serializable]
	public class LatestVersionNotKnownException : Exception
	{
		public LatestVersionNotKnownException()
		{
		}

		public LatestVersionNotKnownException(string message) : base(message)
		{
		}

		public LatestVersionNotKnownException(string message, Exception inner) : base(message, inner)
		{
		}

		protected LatestVersionNotKnownException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
