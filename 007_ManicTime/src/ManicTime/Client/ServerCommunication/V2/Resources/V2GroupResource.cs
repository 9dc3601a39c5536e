/*
 * Group data shape carrying display fields, a color skip flag, two raw icon byte arrays, a folder
 * id and free text.
 */
namespace ManicTime.Client.ServerCommunication.V2.Resources
{
  public class V2GroupResource
  {
    public string GroupId { get; set; }
    public string DisplayName { get; set; }
    public string Color { get; set; }
    public bool SkipColor { get; set; }
    public byte[] Icon16 { get; set; }
    public byte[] Icon32 { get; set; }
    public string FolderId { get; set; }
    public string TextData { get; set; }
    public string DisplayKey { get; set; }
  }
}
