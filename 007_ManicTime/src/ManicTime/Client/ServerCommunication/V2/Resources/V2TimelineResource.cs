namespace ManicTime.Client.ServerCommunication.V2.Resources
{
  /// <summary>
  /// A timeline as the v2 interface sends it: in the timeline list, and with its activities,
  /// groups, group lists and folders when activities are asked for.
  /// </summary>
  public class V2TimelineResource
  {
    public string TimelineKey { get; set; }
    public V2TimelineTypeResource TimelineType { get; set; }
    public V2UserResource Owner { get; set; }
    public V2UpdateStateResource UpdateState { get; set; }
    public V2ActivityResource[] Activities { get; set; }
    public V2GroupResource[] Groups { get; set; }
    public V2GroupListResource[] GroupLists { get; set; }
    public V2FolderResource[] Folders { get; set; }
    public V2Link[] Links { get; set; }
  }
}
