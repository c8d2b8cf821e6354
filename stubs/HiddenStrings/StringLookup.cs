// Stand-in for the hidden string table that DropBox's resource class asks for its resource names.
// It decodes nothing: a number comes back as its own text, and the empty resource set embedded
// under that name answers every lookup with null.
internal static class StringLookup
{
    public static string w(int n)
    {
        return n.ToString();
    }
}
