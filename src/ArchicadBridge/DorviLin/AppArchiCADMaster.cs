namespace DorviLin
{
    /// <summary>
    /// The ArchiCAD bridge's app in the service: a CAD app of type Archicad. The calls the other apps
    /// make (export, sheets, merge data, issues) go through AppCadMasterClient to MarkersApp.Instance,
    /// which BridgeVIM.OnStartUp sets.
    /// </summary>
    public class AppArchiCADMaster : AppCadMasterClient
    {
        public AppArchiCADMaster() : base(new AppConfig { type = AppType.Archicad, major_version = 1, minor_version = 0, custom_id = GetClientRegestryName() })
        {
        }
    }
}
