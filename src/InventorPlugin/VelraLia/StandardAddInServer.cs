using System;
using System.Runtime.InteropServices;
using Inventor;

namespace VelraLia
{
    [GuidAttribute("f409fa58-7b49-4c96-a10b-c389d58fb9df")]   // CLSID of the add-in in Inventor - do not change it
    public partial class StandardAddInServer : ApplicationAddInServer
    {
        // Inventor application object.
        Application m_inventorApplication;

        // Button TreeView etc. Things
        private UserInterfaceEventsSink_OnResetRibbonInterfaceEventHandler
            UserInterfaceEventsSink_OnResetRibbonInterfaceEventDelegate;

        private UserInterfaceEvents m_userInterfaceEvents;
        private ExportButton m_exportButton; // Export button

        private string addInCLSIDString
        {
            get
            {
                // Inventor expects the CLSID wrapped in braces, for example
                // "{f409fa58-7b49-4c96-a10b-c389d58fb9df}", when it tags ribbon panels with their
                // owning add-in.
                return "{" + ((GuidAttribute)System.Attribute.GetCustomAttribute(typeof(StandardAddInServer),
                    typeof(GuidAttribute))).Value + "}";
            }
        }

        public StandardAddInServer()
        {
            // No code. See Activate method.
        }

        #region ApplicationAddInServer Members

        public void Deactivate()
        {
            // Release object.
            m_inventorApplication = null;

            // The engine will call this function when the add-in should release all 
            // references to the client and unload. This does not mean the add-in is being
            // uninstalled, may be just released for a new one to be loaded.

            // If the add-in has allocated resources, they should be freed here before 
            // returning from this function.

            // The garbage collector is invoked here to make sure that all the unmanaged
            // objects are release and the add-in will not prevent Inventor to properly
            // shutdown.
            GC.Collect();
            // Waiting for finalizers after the collect lets COM wrappers released by the
            // collection drop their references before Inventor continues shutting down.
            GC.WaitForPendingFinalizers();
        }

        public void ExecuteCommand(int commandID)
        {
        }

        public object Automation
        {
            // This property is provided to allow the AddIn to expose an API 
            // of its own to other programs. Typically, this  would be done by
            // implementing the AddIn's API interface in a class and returning 
            // that class object through this property.

            get { return null; }
        }

        // UI Button Event Handlers....

        private void UserInterfaceEvents_OnResetRibbonInterface(NameValueMap context)
        {
            // A failure on one ribbon is only logged, so the ribbons after it in this sequence are
            // not given the panel.
            try
            {
                // Get the Ribbons.
                Ribbons ribbons = m_inventorApplication.UserInterfaceManager.Ribbons;

                // Get the part ribbon.

                Ribbon partRibbon = ribbons["Part"];
                // The same panel and button go on the part, drawing and assembly ribbons, so the
                // export command is there whichever document type is active.
                AddTabToRibbon(partRibbon);

                
                Ribbon drawingRibbon = ribbons["Drawing"];
                AddTabToRibbon(drawingRibbon);

                Ribbon assemblyRibbon = ribbons["Assembly"];
                AddTabToRibbon(assemblyRibbon);
            }
            catch (Exception e)
            {
                amazon.lib.Log.Write("OnResetRibbonInterface exception: ", e.ToString());
            }
        }

        /// <summary>
        /// Adds the panel to the existing "id_AddInsTab" tab of the given ribbon and places the
        /// shared export button in it, shown large and with its text.
        /// </summary>
        private void AddTabToRibbon(Ribbon ribbon)
        {
            RibbonTab ribbonTab;
            ribbonTab = ribbon.RibbonTabs["id_AddInsTab"];
            RibbonPanel customRibbonPanel = ribbonTab.RibbonPanels.Add("Evvirel", "Autodesk:VelraLia:RevRibbonPanel",
                addInCLSIDString);

            CommandControls cmdCntrls = customRibbonPanel.CommandControls;
            // The same ButtonDefinition is placed on every ribbon, so all three ribbons run one
            // command and its one handler.
            cmdCntrls.AddButton(m_exportButton.ButtonDefinition, true, true);
        }

        #endregion
    }
}
