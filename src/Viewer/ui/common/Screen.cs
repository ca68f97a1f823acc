namespace ui.common
{
    /// <summary>
    /// A full screen of the iGUI interface: a panel that each screen shows or minimizes on the screen
    /// state changes. AnimationType picks how the next move goes: OnMiddle slides it over the panel's
    /// duration, NoAnimation puts it at its end at once. Start places the screen at its serialized state.
    /// </summary>
    public abstract class Screen : Panel
    {
        public enum AnimationEnum
        {
            NoAnimation,
            OnMiddle
        }

        private AnimationEnum animationType = AnimationEnum.OnMiddle;
        private float animatedDuration = -1f;

        public AnimationEnum AnimationType
        {
            get { return animationType; }
            set
            {
                if (animatedDuration < 0f)
                    animatedDuration = duration;
                animationType = value;
                duration = value == AnimationEnum.NoAnimation ? 0f : animatedDuration;
            }
        }

        protected virtual void Start()
        {
            if (Holder != null)
                Reset();
        }
    }
}
