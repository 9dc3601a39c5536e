/*
 * A per-owner settings document. A null Timestamp means it has not been stored yet.
 */
namespace Shared.Storage.Users
{
	public class UserSettings
	{
		public int OwnerId { get; set; }
		public RandomSequence? Timestamp { get; set; }
		public TagKeyShortcut[]? TagKeyShortcuts { get; set; }
	}
}
