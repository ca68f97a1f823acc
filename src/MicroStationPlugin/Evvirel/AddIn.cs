using System;
using Bentley.MstnPlatformNET;
using DorviLin;

namespace Evvirel
{
    /// <summary>
    /// The add-in MicroStation loads (mdl load MicroStationPlugin), written from its callers: it starts
    /// BentleyToEvvirel (which joins the local service as the MicroStation app and hands itself to
    /// DorviLin.MarkersApp) and tells it of every model activation, the one active at load first.
    /// </summary>
    [AddInAttribute(MdlTaskID = "Evvirel")]
    internal sealed class AddIn : Bentley.MstnPlatformNET.AddIn
    {
        public static AddIn Instance;
        BentleyToEvvirel m_plugin;

        private AddIn(IntPtr mdlDesc) : base(mdlDesc)
        {
            Instance = this;
        }

        protected override int Run(string[] commandLine)
        {
            LocaleUtils.InitLocale();
            m_plugin = new BentleyToEvvirel();
            Session.Instance.ModelRefActivated += m_plugin.OnModelRefActivated_del;
            if (Session.Instance.GetActiveDgnModel() != null)
                m_plugin.OnModelRefActivated_del(Session.Instance.GetActiveDgnModel(), null);
            return 0;
        }
    }

    /// <summary>The add-in's key-ins (commands.xml).</summary>
    static class KeyinCommands
    {
        /// <summary>EVVIREL EXPORT: asks the ShareGUI through the service for an export of the active model.</summary>
        public static void Export(string unparsed)
        {
            (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdExport();
        }
    }
}
