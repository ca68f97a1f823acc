namespace DorviLin
{
    /// <summary>The MicroStation plug-in's master copy in the service (as 028's AppInventorMaster, 003's AppRhinoMaster).</summary>
    class AppBentleyCADMaster : AppCadMasterClient
    {
        public AppBentleyCADMaster() :
            base(new AppConfig()
            {
                type = AppType.MicroStation,
                major_version = 1,
                minor_version = 0,
                custom_id = GetClientRegestryName()
            })
        {
            if (string.IsNullOrEmpty(config.custom_id))
                SLog.Write("AppBentleyCADMaster init: cad_id is empty!");
        }
    }
}
