/// <summary>
/// Pairs a primary text with a secondary one; no logic.
/// </summary>
internal class TextPair
{
    public string PrimaryText { get; set; }
    public string SecondaryText { get; set; }
}
