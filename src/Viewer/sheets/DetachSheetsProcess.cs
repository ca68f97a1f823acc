using System.Collections.Generic;
using amazon.lib;
using async;
using Sheet = ralveto.Project.Sheet;

/// <summary>
/// Detaches sheets from their service files, one after the other (the progress follows): each sheet's
/// body is stored again from the file cached here (latest is handed on as the unlink task's tryLoad).
/// </summary>
public class DetachSheetsProcess : EnumerableProcess
{
    readonly List<Sheet> sheets;
    readonly bool latest;
    int done;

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
            // The sheet's body is stored again from its file here (SheetsHelper's unlink task).
            var task = new SheetsHelper.TaskUnlinkFromZENROVEX(null, null, LoadedProject.Instance).DoAsync(new List<Sheet> { sheet }, latest, null);
            while (!task.IsCompleted)
                yield return (i + 0.5f) / sheets.Count;
            var res = task.IsFaulted ? new ResultInfo(amazon.lib.Result.UnexpectedError, task.Exception.Message) : task.Result.resInfo;
            if (res.IsOk)
                ++done;
            else
                Result = res;
            yield return (i + 1f) / sheets.Count;
        }
    }
}
