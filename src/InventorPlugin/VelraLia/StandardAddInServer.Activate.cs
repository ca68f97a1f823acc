using Evvirel;
using Inventor;

namespace VelraLia
{
    /// <summary>The add-in's start (written from its callers: Deactivate, the ribbon handler, ExportButton, InventorPlugin).</summary>
    public partial class StandardAddInServer
    {
        /// <summary>
        /// Inventor loads the add-in: the plug-in joins the service (InventorPlugin hands itself to
        /// DorviLin.MarkersApp), follows document activation and closing, and gets its export button on the
        /// ribbons, now on the first load and again whenever Inventor resets its ribbons.
        /// </summary>
        public void Activate(ApplicationAddInSite addInSiteObject, bool firstTime)
        {
            m_inventorApplication = addInSiteObject.Application;
            Button.InventorApplication = m_inventorApplication;

            InventorPlugin plugin = new InventorPlugin(addInSiteObject);
            m_inventorApplication.ApplicationEvents.OnActivateDocument += plugin.OnDocumentActivate;
            m_inventorApplication.ApplicationEvents.OnCloseDocument += plugin.OnDocumentClose;

            // The icons' pictures (Properties/Resources.resx) are not in the first commit: the button shows its text.
            m_exportButton = new ExportButton("Export", "Autodesk:VelraLia:ExportButton", CommandTypesEnum.kNonShapeEditCmdType,
                addInCLSIDString, "Export the model to Evvirel", "Export to Evvirel", null, null, ButtonDisplayEnum.kAlwaysDisplayText);

            m_userInterfaceEvents = m_inventorApplication.UserInterfaceManager.UserInterfaceEvents;
            UserInterfaceEventsSink_OnResetRibbonInterfaceEventDelegate = UserInterfaceEvents_OnResetRibbonInterface;
            m_userInterfaceEvents.OnResetRibbonInterface += UserInterfaceEventsSink_OnResetRibbonInterfaceEventDelegate;
            if (firstTime)
                UserInterfaceEvents_OnResetRibbonInterface(null);
        }
    }
}
