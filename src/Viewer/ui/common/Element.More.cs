namespace ui.common
{
    public partial class Element
    {
        /// <summary>The on/off state numbers of two-state elements (a toggle's CurrentState).</summary>
        public static class eState
        {
            public const int Off = 0;
            public const int On = 1;
        }

        /// <summary>The other spelling of isShrinked (the message box's label uses it).</summary>
        public bool isSrinked
        {
            get { return isShrinked; }
            set { isShrinked = value; }
        }
    }
}
