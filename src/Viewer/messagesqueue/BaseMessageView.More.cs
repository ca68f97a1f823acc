using iGUI;

namespace messagesqueue
{
    public partial class BaseMessageView
    {
        /// <summary>The iGUI container of the message row.</summary>
        iGUIElement thisContainer
        {
            get { return GetComponent<iGUIElement>(); }
        }
    }
}
