using System;
using System.Linq;
using Sheet = ralveto.Project.Sheet;

/// <summary>
/// Finds the revision of a sheet that was current at a time (an issue's creation), to compare the
/// sheet with it. OnDone gets it, or null when the sheet had no other revision then.
/// </summary>
public class CompareVersionRequest
{
    readonly NN<Sheet> sheetDoc;
    readonly DateTime timeUtc;
    bool loaded;

    public event Action<SheetRevision> OnDone;

    public CompareVersionRequest(NN<Sheet> sheetDoc, DateTime timeUtc)
    {
        this.sheetDoc = sheetDoc;
        this.timeUtc = timeUtc;
    }

    public SheetRevision Result { get; private set; }

    /// <summary>Looks the revision up (once; later calls do nothing).</summary>
    public void LoadOnce()
    {
        if (loaded)
            return;
        loaded = true;
        var doc = (ralveto.Project.IDocument)sheetDoc.nn;
        var current = doc.Revision();
        var revisions = doc.Revisions();
        var at = revisions == null ? null : revisions
            .Where(r => r != null && ToUtc(r.created) <= timeUtc)
            .OrderByDescending(r => r.created)
            .FirstOrDefault();
        if (at != null && (current == null || at.uuid != current.uuid))
            Result = new SheetRevision(sheetDoc, at, null);
        if (OnDone != null)
            OnDone(Result);
    }

    static DateTime ToUtc(DateTime t)
    {
        return t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);
    }
}
