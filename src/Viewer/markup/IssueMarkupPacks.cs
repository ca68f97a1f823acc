namespace markup
{
    /// <summary>
    /// The markups of an issue in two packs: those drawn over the sheet (with the 2D pin or stamp of an
    /// issue made on a sheet) and those drawn over its snapshot. Either may be null.
    /// </summary>
    public class IssueMarkupPacks
    {
        public readonly IMarkupsPack markupsOverSheet;
        public readonly IMarkupsPack markupsOverTexture;

        public IssueMarkupPacks(IMarkupsPack overSheet, IMarkupsPack overTexture)
        {
            markupsOverSheet = overSheet;
            markupsOverTexture = overTexture;
        }

        public bool HasSheetPart { get { return markupsOverSheet != null; } }
        public bool HasTexturePart { get { return markupsOverTexture != null; } }
    }
}
