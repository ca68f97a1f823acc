using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using ralveto;

/// <summary>
/// Something the sheets filters offer, collected from the sheets of the loaded project: gathered on
/// first use and again when another project is loaded.
/// </summary>
public abstract class SheetsCollector<T>
{
    private Project collectedFor;
    private T collected;

    public T Items
    {
        get
        {
            var project = LoadedProject.Instance;
            if (project == null)
                return Collect(new List<Project.Sheet>());
            if (!ReferenceEquals(project, collectedFor))
            {
                collected = Collect(SheetsHelper.GetSheets());
                collectedFor = project;
            }
            return collected;
        }
    }

    protected abstract T Collect(List<Project.Sheet> sheets);
}

/// <summary>The tags given to the project's sheets, each once, in alphabetical order.</summary>
public sealed class SheetsTagsCollector : SheetsCollector<List<string>>
{
    protected override List<string> Collect(List<Project.Sheet> sheets)
    {
        return sheets.Where(s => s != null && s.tags != null)
            .SelectMany(s => s.tags)
            .Where(t => !string.IsNullOrEmpty(t))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}

/// <summary>The source files (models) the project's sheets come from, each once, in alphabetical order.</summary>
public sealed class SheetSourceFileCollector : SheetsCollector<List<string>>
{
    protected override List<string> Collect(List<Project.Sheet> sheets)
    {
        return sheets.Where(s => s != null)
            .Select(s => s.GetSourceFileName())
            .Where(n => !string.IsNullOrEmpty(n))
            .Distinct()
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}

/// <summary>
/// For each sheet (by UUID), when its content last changed: the date of the latest project revision
/// holding content of the sheet (the sheet's own date when no revision lists it).
/// </summary>
public sealed class LastSheetRevisionUpdateDatesCollector : SheetsCollector<Dictionary<string, DateTime>>
{
    protected override Dictionary<string, DateTime> Collect(List<Project.Sheet> sheets)
    {
        var dates = new Dictionary<string, DateTime>();
        foreach (var sheet in sheets)
        {
            if (sheet == null || string.IsNullOrEmpty(sheet.UUID))
                continue;
            DateTime last = sheet.created;
            var revisions = sheet.Revisions();
            if (revisions != null && revisions.Count > 0)
                last = revisions.Max(r => r.created);
            dates[sheet.UUID] = last;
        }
        return dates;
    }
}
