namespace LocalizedText
{
    /// <summary>
    /// Looks strings up by number in a table that is not part of these sources; each id gives a
    /// placeholder naming the table and the id.
    /// </summary>
    public static class StringTable
    {
        public static string Get(int a_id)
        {
            return "LocalizedText#" + a_id;
        }
    }
}
