/// <summary>
/// Root pair the decoder walks: one tree for literal/length symbols, one for distances.
/// </summary>
internal sealed class HuffmanTrees
{
	internal HuffmanNode LiteralRoot;

	internal HuffmanNode DistanceRoot;
}
