/*
 * Describes a folder by id, display name, color string and display key.
 */
namespace ManicTime.Client.ServerCommunication.V2.Resources
{
  public class V2FolderResource
  {
    public string FolderId { get; set; }
    public string DisplayName { get; set; }
    public string Color { get; set; }
    public string DisplayKey { get; set; }
  }
}
