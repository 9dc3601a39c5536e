namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
	/// <summary>
	/// One field of a record type; a field with a referenced type name holds one or more ids of
	/// that type.
	/// </summary>
	public class ChangeLogEntityField
	{
		public string Name { get; private set; }

		/// <summary>
		/// Gets the name of the foreign entity type. Null when this field is just a value field.
		/// </summary>
		public string ReferencedEntityTypeName { get; private set; }

		public ChangeLogEntityField(string name, string referencedEntityTypeName = null)
		{
			Name = name;
			ReferencedEntityTypeName = referencedEntityTypeName;
		}
	}
}
