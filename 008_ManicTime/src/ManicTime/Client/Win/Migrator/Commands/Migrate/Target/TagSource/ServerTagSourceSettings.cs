/*
 * Holds the id of the server that a server tag source refers to.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource
{
  public class ServerTagSourceSettings
  {
    public string ServerId { get; set; }

    public ServerTagSourceSettings(string serverId)
    {
      this.ServerId = serverId;
    }
  }
}
