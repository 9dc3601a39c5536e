// Stand-in for the obfuscator's hidden constants: the value is hidden, so the number asked for is
// returned as it is.
public static class ArrayAccessor
{
    public static int GetInt(int index)
    {
        return index;
    }
}
