/*
 * Registers an Inventor button definition with optional icons and subscribes the button's execute
 * handler to it.
 */
using System.Drawing;
using Inventor;

namespace VelraLia
{
    /// <summary>The button's definition in Inventor (written from ExportButton's call of this constructor).</summary>
    abstract partial class Button
    {
        protected Button(string displayName, string internalName, CommandTypesEnum commandType, string clientId,
            string description, string tooltip, Image standardIcon, Image largeIcon, ButtonDisplayEnum buttonDisplayType)
        {
            // A null image gives a null picture, so the button is defined without that icon.
            object standardIconPicture = standardIcon == null ? null : AxHostConverter.ImageToPictureDisp(standardIcon);
            object largeIconPicture = largeIcon == null ? null : AxHostConverter.ImageToPictureDisp(largeIcon);
            m_buttonDefinition = m_inventorApplication.CommandManager.ControlDefinitions.AddButtonDefinition(displayName, internalName,
                commandType, clientId, description, tooltip, standardIconPicture, largeIconPicture, buttonDisplayType);
            // The handler delegate is kept in a field, and that same instance is the one
            // subscribed.
            ButtonDefinition_OnExecuteEventDelegate = ButtonDefinition_OnExecute;
            m_buttonDefinition.OnExecute += ButtonDefinition_OnExecuteEventDelegate;
        }
    }
}
