/// <summary>
/// Pairs an index with a value; the decoder stores code lengths in Value.
/// </summary>
internal struct CodeEntry
{
	public int Index;

	public int Value;
}
