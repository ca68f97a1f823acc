namespace Evvirel
{
    /// <summary>The project's sheets and viewpoints of a Navisworks export: sheet pictures are PNG images (Sheets.ExportSheets).</summary>
    public class VSHEETS : ralveto.PlansExporter
    {
        public VSHEETS(vimexp.Project vibProject) : base(vibProject) { }
        public override string SheetCategoryName => "Sheet";
        public override string SheetExt { get => ".png"; protected set { } }
    }
}
