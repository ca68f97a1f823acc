/*
 * Master app client of type VectorWorks, version 1.0, whose custom_id comes from
 * GetClientRegestryName.
 */
namespace DorviLin
{
    class AppVectorWorksADMaster : AppCadMasterClient
    {
        public AppVectorWorksADMaster() : 
            base(new AppConfig { type = AppType.VectorWorks, major_version = 1, minor_version = 0, custom_id = AppCadMasterClient.GetClientRegestryName() })
        { 
        }
    }
}
