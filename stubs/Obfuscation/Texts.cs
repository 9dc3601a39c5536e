// Stand-in for the obfuscator's hidden translation texts: each call returns an opaque token made
// only from its argument, never a guessed value.
public static class Texts
{
    public static string StripFormatting(uint id)
    {
        return "<text " + id + ">";
    }
}
