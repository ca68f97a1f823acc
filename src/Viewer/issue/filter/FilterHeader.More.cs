namespace issue.filter
{
    public partial class FilterHeader
    {
        /// <summary>The caption the header shows (the filter's localized name).</summary>
        public string Caption { get { return caption; } }
    }
}
