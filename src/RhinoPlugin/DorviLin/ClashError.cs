namespace DorviLin
{
    /// <summary>The result of a clash answer (AppRhinoMaster's clash parts): eOk when they were sent.</summary>
    public enum ClashError
    {
        eOk = 0,
    }
}
