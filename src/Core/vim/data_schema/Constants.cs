namespace vim.data_schema
{
    /// <summary>Constants of the data schema of markups (016 markup/Markup.cs names it K); it holds none of its own yet.</summary>
    public static class Constants
    {
    }
}
