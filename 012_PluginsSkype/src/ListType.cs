/*
 * Declares an enum that names three kinds of list, one value each.
 */
namespace Plugins.Skype
{
  public enum ListType
  {
    ContactList,
    ConversationHistoryPanel,
    BotList
  }
}
