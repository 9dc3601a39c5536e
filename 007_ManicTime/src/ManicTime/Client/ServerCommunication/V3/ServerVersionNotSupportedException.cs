/*
 * Exception that carries a MinSupportedVersion value along with its message and an optional inner
 * exception.
 */
using System;
using System.Runtime.Serialization;

namespace ManicTime.Client.ServerCommunication.V3
{
  [Serializable]
  public class ServerVersionNotSupportedException : Exception
  {
    public Version MinSupportedVersion { get; }

    public ServerVersionNotSupportedException(string message, Version minSupportedVersion) : this(message, minSupportedVersion, null)
    {
    }

    public ServerVersionNotSupportedException(string message, Version minSupportedVersion, Exception inner) : base(message, inner)
    {
      MinSupportedVersion = minSupportedVersion;
    }

    /// <summary>
    /// This serialization constructor does not restore MinSupportedVersion, so the property is null
    /// after deserialization.
    /// </summary>
    protected ServerVersionNotSupportedException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
  }
}
