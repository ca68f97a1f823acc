using aux;
using ui6;

/// <summary>
/// Issue tracker helpers for an issue shown on several sheets.
/// </summary>
public static class AutoTxTMarker
{
    /// <summary>A sheet offered in a pick list, filtered by its full name.</summary>
    public class SheetFilterWarapper : IFilterableByString
    {
        public readonly ralveto.Project.Sheet sheet;

        public SheetFilterWarapper(ralveto.Project.Sheet sheet)
        {
            this.sheet = sheet;
        }

        public string caption { get { return sheet != null ? sheet.GetFullName() : string.Empty; } }

        public string filterString { get { return caption; } }
    }
}
