namespace Evvirel
{
    /// <summary>Gives access to the BentleyToEvvirel singleton under this name (as 028's Inventor MarkersApp).</summary>
    public class MarkersApp
    {
        public static BentleyToEvvirel Instance { get { return BentleyToEvvirel.Instance; } }
    }
}
