// Stand-in for the obfuscator's string table: the real strings are hidden, so each call returns
// an opaque token made only from its argument, never a guessed value.
public static class StringTable
{
    public static string GetString(int id)
    {
        return "<string " + id + ">";
    }

    public static string dao(int id)
    {
        return GetString(id);
    }
}
