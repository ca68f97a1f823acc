/*
 * Pairs a project sheet with a project revision as one immutable value.
 */
using ralveto;
using static ralveto.Project;
using ralveto.db;

public struct SheetAndRev
{
    public readonly Sheet sheet;
    public readonly ProjectRev projRev;

    public SheetAndRev(Sheet sheet, ProjectRev projRev)
    {
        this.sheet = sheet;
        this.projRev = projRev;
    }
}
