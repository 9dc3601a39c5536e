/*
 * Describes the progress of a tag combination list synchronization. Started, Completed and
 * Canceled are shared static instances with no exception. Each error creates a new instance that
 * carries the exception through ErrorOccured. The DTO copies the change type and wraps the
 * exception in ExceptionInfo, in a form with settable properties.
 */
using System;
using Finkit.ManicTime.Shared;

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
  public class ServerTagCombinationListSynchronizationStatusChanged
  {
    /// <summary>
    /// Sharing these instances means every Started, Completed or Canceled notification is the same
    /// object.
    /// </summary>
    public static readonly ServerTagCombinationListSynchronizationStatusChanged Started = new ServerTagCombinationListSynchronizationStatusChanged(ServerTagCombinationListSynchronizationStatusChangeType.Started, null);
    public static readonly ServerTagCombinationListSynchronizationStatusChanged Completed = new ServerTagCombinationListSynchronizationStatusChanged(ServerTagCombinationListSynchronizationStatusChangeType.Completed, null);
    public static readonly ServerTagCombinationListSynchronizationStatusChanged Canceled = new ServerTagCombinationListSynchronizationStatusChanged(ServerTagCombinationListSynchronizationStatusChangeType.Canceled, null);

    public ServerTagCombinationListSynchronizationStatusChanged(ServerTagCombinationListSynchronizationStatusChangeType changeType, Exception exception)
    {
      ChangeType = changeType;
      Exception = exception;
    }

    public static ServerTagCombinationListSynchronizationStatusChanged ErrorOccured(Exception exception)
    {
      return new ServerTagCombinationListSynchronizationStatusChanged(ServerTagCombinationListSynchronizationStatusChangeType.ErrorOccured, exception);
    }

    public ServerTagCombinationListSynchronizationStatusChangeType ChangeType { get; }
    public Exception Exception { get; }
  }

  public class ServerTagCombinationListSynchronizationStatusChangedDto
  {
    /// <summary>
    /// The parameter is the event being converted, despite its Dto suffix.
    /// </summary>
    public static ServerTagCombinationListSynchronizationStatusChangedDto Create(ServerTagCombinationListSynchronizationStatusChanged serverTagCombinationListSynchronizationStatusChangedDto)
    {
      return new ServerTagCombinationListSynchronizationStatusChangedDto
        {
          ChangeType = serverTagCombinationListSynchronizationStatusChangedDto.ChangeType,
          Exception = ExceptionInfo.Create(serverTagCombinationListSynchronizationStatusChangedDto.Exception)
        };
    }

    public ServerTagCombinationListSynchronizationStatusChangeType ChangeType { get; set; }
    public ExceptionInfo Exception { get; set; }
  }
}
