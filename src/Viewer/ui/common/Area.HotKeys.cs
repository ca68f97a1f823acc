namespace ui.common
{
    public partial class Area
    {
        private partial class HotKeyWrapper
        {
            /// <summary>Among areas that share a key, the one drawn on top (the higher iGUI layer) goes first.</summary>
            public int Priority { get { return holder.layer; } }
        }
    }
}
