/*
 * Ribbon button whose action asks the service client's app master to start an export; the
 * constructor only forwards its arguments to Button.
 */
using System;
using System.Drawing;
using Inventor;

namespace VelraLia
{
    class ExportButton : Button
    {
        public ExportButton(string displayName, string internalName,
            CommandTypesEnum commandType, string clientId, string description,
            string tooltip, Image standardIcon, Image largeIcon,
            ButtonDisplayEnum buttonDisplayType)
            : base(displayName, internalName, commandType, clientId,
                description, tooltip, standardIcon, largeIcon, buttonDisplayType)
        {
        }

        protected override void ButtonDefinition_OnExecute(NameValueMap context)
        {
            try
            {
                var appMaster = DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient;
                // If appMaster is not an AppCadMasterClient, the as-cast yields null and this call
                // throws; the catch only logs it, so no exception reaches Inventor.
                appMaster.CmdExport(null);
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("Exception occured during ExportButton creation: ", ex.ToString());
            }
        }
    }
}
