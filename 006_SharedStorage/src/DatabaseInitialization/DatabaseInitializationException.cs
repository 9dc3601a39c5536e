/*
 * Exception type that carries a message and an optional inner exception, and is marked
 * serializable.
 */
using System;
using System.Runtime.Serialization;

namespace Shared.Storage.DatabaseInitialization
{
	[Serializable]
	public class DatabaseInitializationException : Exception
	{
		public DatabaseInitializationException()
		{
		}

		public DatabaseInitializationException(string message)
			: base(message)
		{
		}

		public DatabaseInitializationException(string message, Exception inner)
			: base(message, inner)
		{
		}

		/// <summary>
		/// Serialization constructor that rebuilds the exception's state from SerializationInfo
		/// when a serialized instance is read back.
		/// </summary>
		protected DatabaseInitializationException(
			SerializationInfo info,
			StreamingContext context)
			: base(info, context)
		{
		}
	}
}
