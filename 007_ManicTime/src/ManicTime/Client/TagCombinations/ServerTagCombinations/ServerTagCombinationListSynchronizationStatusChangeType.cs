namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
	public enum ServerTagCombinationListSynchronizationStatusChangeType
	{
		Started,

		/// <summary>
		/// Has completed or waiting between periodic synchronizations.
		/// </summary>
		Completed,

		Canceled,
		
		ErrorOccured
	}
}
