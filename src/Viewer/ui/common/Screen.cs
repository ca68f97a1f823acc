namespace ui.common
{
    /// <summary>A full screen of the iGUI interface: a panel that each screen shows or minimizes on the screen state changes.</summary>
    public abstract class Screen : Panel
    {
        /// <summary>How the screen moves when it is shown or minimized.</summary>
        public enum AnimationEnum { NoAnimation, OnMiddle, None = NoAnimation }

        /// <summary>The animation of the screen's next show or minimize (screens set it on the state changes).</summary>
        protected AnimationEnum AnimationType { get; set; }

        /// <summary>Unity's Start message; screens that override it call it first.</summary>
        protected virtual void Start()
        {
        }
    }
}
