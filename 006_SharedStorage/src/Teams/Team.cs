namespace Shared.Storage.Teams
{
	public class Team
	{
		public int TeamId { get; set; }

		public string Name { get; set; }

		public TeamMember[] Members { get; set; }

		/// <summary>
		/// Filled from document metadata, not from the stored body.
		/// </summary>
		public RandomSequence Timestamp { get; set; }
	}
}
