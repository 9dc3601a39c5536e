/*
 * Holds a color string with a nullable flag, both fixed at construction.
 */
namespace Shared.Storage.Tagging
{
	public class GroupColor
	{
		public string Color { get; }
		
		public bool? SkipColor { get; }

		public GroupColor(string color, bool? skipColor)
		{
			Color = color;
			SkipColor = skipColor;
		}
	}
}
