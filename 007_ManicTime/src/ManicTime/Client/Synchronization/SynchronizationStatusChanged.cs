/*
 * Reports a change in one entity's synchronization with a given server. Progress and Exception may
 * be null. EntityType and EntityKey can be set after construction; the other properties cannot.
 */
using System;
namespace ManicTime.Client.Synchronization
{
  public class SynchronizationStatusChanged
  {
    public SynchronizationStatusChanged(string serverId, SynchronizationEntityType entityType, string entityKey, SynchronizationStatusChangeType changeType, int? progress, Exception exception)
    {
      ServerId = serverId;
      EntityType = entityType;
      EntityKey = entityKey;
      ChangeType = changeType;
      Progress = progress;
      Exception = exception;
    }

    public string ServerId { get; }
    public SynchronizationEntityType EntityType { get; set; }
    public string EntityKey { get; set; }
    public SynchronizationStatusChangeType ChangeType { get; }
    public int? Progress { get; }
    public Exception Exception { get; }
  }
}
