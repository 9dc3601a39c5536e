/*
 * Maps a digit key to a tag with a display name, notes, color and billable flag. IsValid requires
 * a key from '0' to '9' and a non-blank name and color.
 */
namespace Shared.Storage.Users
{
	public class TagKeyShortcut
	{
		public char Key { get; set; }

		public string DisplayName { get; set; }

		public string Notes { get; set; }
		public string Color { get; set; }
		public bool isBillable { get; set; }
		public bool IsValid()
		{
			if (Key < '0' || Key > '9') { return false; }
			if (string.IsNullOrWhiteSpace(DisplayName)) { return false; }
			if (string.IsNullOrWhiteSpace(Color)) { return false; }

			return true;
		}
	}
}
