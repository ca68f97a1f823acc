/*
 * A revision that tries to map to a project revision and to create a file, and gives its sheet
 * revision.
 */
using ralveto.db;

public interface IRevisionItem
{
    ProjectRev TryGetCorrespondingEvvirelRevision();
    IZenrovexFile TryCreateZenrovexFile();

    SheetAndRev GetSheetRevision();
}
