namespace Solravio
{
    /// <summary>
    /// Static, so one value is shared by every copy; null until assigned.
    /// </summary>
    public struct CheckBoxId
    {
        /// <summary>
        /// This is the one and only check box id
        /// </summary>
        public static string checkBoxId;
    }
}
