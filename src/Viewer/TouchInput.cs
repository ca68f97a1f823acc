using UnityEngine;

/// <summary>The touches of this frame, on platforms with a touch screen (tablets, Windows touch PCs).</summary>
public static class TouchInput
{
    /// <summary>
    /// One finger's state; a reference type, so controllers keep a touch in several lists and move it
    /// (Position) in place.
    /// </summary>
    public class Touch
    {
        public int fingerId;
        public TouchPhase phase;
        public Vector2 position;
        public Vector2 deltaPosition;
        public int tapCount;
        public float deltaTime;

        public Vector2 Position { get { return position; } set { position = value; } }
    }

    public static bool TouchablePlatform
    {
        get
        {
            return Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer || Win7TouchInput.IsExist;
        }
    }

    public static int touchCount { get { return Input.touchCount; } }

    public static Touch GetTouch(int index)
    {
        UnityEngine.Touch t = Input.GetTouch(index);
        return new Touch { fingerId = t.fingerId, phase = t.phase, position = t.position, deltaPosition = t.deltaPosition, tapCount = t.tapCount, deltaTime = t.deltaTime };
    }
}
