using System.Collections.Generic;
using amazon.lib;
using async;
using Sheet = ralveto.Project.Sheet;

/// <summary>
/// Detaches sheets from their service files, one after the other (the progress follows): each keeps
/// the content cached here, or the latest content is fetched first.
/// </summary>
public class DetachSheetsProcess : EnumerableProcess
{
    readonly List<Sheet> sheets;
    readonly bool latest;
    int done;
    bool waiting;

    public DetachSheetsProcess(List<Sheet> sheets, bool latest)
    {
        this.sheets = sheets ?? new List<Sheet>();
        this.latest = latest;
        OperationName = "Detach sheets";
        Process = Run();
    }

    public int Detached { get { return done; } }

    IEnumerable<float> Run()
    {
        for (int i = 0; i < sheets.Count; ++i)
        {
            var sheet = sheets[i];
            Operation = sheet != null ? aux.DocumentHelper.GetFullName(sheet) : "";
            if (sheet == null)
                continue;
            waiting = true;
            sheet.DetachFromZENROVEX(latest, res =>
            {
                if (res.res == Result.SUCCESS)
                    ++done;
                else
                    Result = res;
                waiting = false;
            });
            while (waiting)
                yield return (i + 0.5f) / sheets.Count;
            yield return (i + 1f) / sheets.Count;
        }
    }
}
