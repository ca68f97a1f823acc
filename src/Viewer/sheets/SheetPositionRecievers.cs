using System.Collections.Generic;

/// <summary>
/// The receivers told when a sheet view moves or zooms (markups, pins, buttons laid over the sheet).
/// A receiver added twice is told once.
/// </summary>
public class SheetPositionRecievers
{
    readonly List<ISheetPositionReciever> recievers = new List<ISheetPositionReciever>();

    public int Count { get { return recievers.Count; } }

    public void AddMarkupContainer(ISheetPositionReciever mup)
    {
        if (mup != null && !recievers.Contains(mup))
            recievers.Add(mup);
    }

    public void PopMarkupContainer(ISheetPositionReciever mup)
    {
        recievers.Remove(mup);
    }

    /// <summary>Tells each receiver; one may remove itself meanwhile.</summary>
    public void CallSheetPositionUpdated()
    {
        foreach (var r in recievers.ToArray())
            r.OnSheetPositionUpdated();
    }
}
