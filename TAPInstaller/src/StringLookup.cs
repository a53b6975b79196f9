namespace StringResources
{
    /// <summary>
    /// Looks strings up by number in a table that is not part of these sources; each id gives a
    /// placeholder naming the table and the id.
    /// </summary>
    public static class StringLookup
    {
        public static string Get(int a_id)
        {
            return "StringResources#" + a_id;
        }
    }
}
