/*
 * Base for the add-in's ribbon buttons. All buttons share one static Inventor Application, each
 * one exposes its ButtonDefinition, and each subclass implements ButtonDefinition_OnExecute with
 * the button's action.
 */
using Inventor;

namespace VelraLia
{
    abstract partial class Button
    {
        static Application m_inventorApplication;
        ButtonDefinition m_buttonDefinition;
        private ButtonDefinitionSink_OnExecuteEventHandler ButtonDefinition_OnExecuteEventDelegate;

        protected abstract void ButtonDefinition_OnExecute(NameValueMap context);


        public static Application InventorApplication
        {
            get { return m_inventorApplication; }
            set { m_inventorApplication = value; }
        }


        public ButtonDefinition ButtonDefinition
        {
            get { return m_buttonDefinition; }
        }
    }
}
