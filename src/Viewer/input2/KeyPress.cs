/*
 * Holds one key's state for a frame: whether it went down this frame, is held, or was released
 * this frame.
 */
namespace input2
{
    public struct KeyPress
    {
        public bool isDown;
        public bool isPressed;
        public bool isUp;

        public KeyPress(bool isDown, bool isPressed, bool isUp)
        {
            this.isDown = isDown;
            this.isPressed = isPressed;
            this.isUp = isUp;
        }


        /// <summary>
        /// Derives the edges from the current and previous held state. Previously false and now
        /// true gives isDown; previously true and now false gives isUp.
        /// </summary>
        public KeyPress(bool isPressed, bool wasPressed)
        {
            isDown = (!wasPressed & isPressed);
            isUp = (wasPressed && !isPressed);
            this.isPressed = isPressed;
        }

        public override string ToString()
        {
            return isDown.ToString() + " " + isPressed.ToString() + " " + isUp.ToString();
        }
    }
}
