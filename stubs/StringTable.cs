// Stand-in for the hidden string table: the real strings are not part of this code, so ba
// returns the id's decimal text and a separator instead of the text behind it.
internal static class StringTable
{
    public static string ba(int id)
    {
        return id + ": ";
    }
}
