/*
 * Sheet exporter built on PlansExporter that reports the category "Sheet" and a fixed ".pdf"
 * extension; assignments to SheetExt are ignored.
 */
using vimexp;
using vim;
using ralveto;
namespace Evvirel
{
    public class VSHEETS : ralveto.PlansExporter
    {
        public VSHEETS(vimexp.Project vibProject) : base(vibProject) { }
        public override string SheetCategoryName => "Sheet";
        public override string SheetExt { get => ".pdf"; protected set { } }
    }
}
