/*
 * Data shape for one activity, with offset-aware start and end times; IsActive is nullable, so a
 * missing value stays null rather than becoming false.
 */
using System;

namespace ManicTime.Client.ServerCommunication.V2.Resources
{
  public class V2ActivityResource
  {
    public string ActivityId { get; set; }
    public string DisplayName { get; set; }
    public string GroupId { get; set; }
    public string GroupListId { get; set; }
    public bool? IsActive { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
    public string TextData { get; set; }
  }
}
