/*
 * Wraps a web-API RFI manager record behind read-only Id and Title properties, with one shared
 * default instance built by the static constructor.
 */
using amazon.lib;
using ui5;
using MarkerWebAPI = amazon.lib.MarkerWebAPI;

public sealed class RFIManagerMediator : IUnique<ulong>, INamed
{
    #region STATIC CONSTANTS
    /// <summary>
    /// Set by the static constructor before any member of this class is used, but as a public field
    /// callers can still replace it.
    /// </summary>
    public static RFIManagerMediator DefaultManager;
    #endregion

    #region PRIVATE FIELDS
    private readonly MarkerWebAPI.RfiManager rawData;
    #endregion

    #region CONSTRUCTORS
    static RFIManagerMediator ()
    {
        MarkerWebAPI.RfiManager rfiManager = new MarkerWebAPI.RfiManager();
        // A null id marks the default entry.
        rfiManager.id = null;
        rfiManager.name = "Default RFI Manager";

        DefaultManager = new RFIManagerMediator(rfiManager);
    }
    public RFIManagerMediator(MarkerWebAPI.RfiManager manager)
    {
        rawData = manager;
    }
    #endregion

    #region PUBLIC PROPERTIES
    /// <summary>
    /// A null id maps to ulong.MaxValue, so DefaultManager.Id is ulong.MaxValue.
    /// </summary>
    public ulong Id => rawData.id != null ? (ulong)rawData.id : ulong.MaxValue;
    /// <summary>
    /// Returns the wrapped name unchanged, for example "Default RFI Manager" for DefaultManager.
    /// </summary>
    public string Title => rawData.name;
    #endregion
}
