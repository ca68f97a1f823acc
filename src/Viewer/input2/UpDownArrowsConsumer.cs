using System;
using UnityEngine;

namespace input2
{
    /// <summary>
    /// Up and Down arrows for a list: a press raises HandleArrow (true for Down) and is consumed; a held
    /// arrow raises it again after RepeatDelay, then every RepeatInterval. Arrows with Shift, Control or
    /// Alt are left to others.
    /// </summary>
    public sealed class UpDownArrowsConsumer : IConsumer
    {
        public float RepeatDelay = 0.4f;
        public float RepeatInterval = 0.06f;

        private KeyCode held = KeyCode.None;
        private float heldTime;
        private float nextRepeat;

        public event Action<bool, IReusableData> HandleArrow;

        public void Consume(IReusableData inputData)
        {
            if (inputData.AnyShiftPressed() || inputData.AnyCtrlPressed() || inputData.AnyAltPressed())
            {
                held = KeyCode.None;
                return;
            }
            foreach (var key in new[] { KeyCode.UpArrow, KeyCode.DownArrow })
            {
                if (inputData.IsKeyDown(key))
                {
                    inputData.ConsumeKeyDown(key);
                    held = key;
                    heldTime = 0f;
                    nextRepeat = RepeatDelay;
                    Raise(key, inputData);
                    return;
                }
            }
            if (held == KeyCode.None)
                return;
            if (!inputData.IsKeyPressed(held))
            {
                held = KeyCode.None;
                return;
            }
            heldTime += inputData.deltaTime;
            if (heldTime < nextRepeat)
                return;
            nextRepeat = heldTime + RepeatInterval;
            inputData.ConsumeKey(held);
            Raise(held, inputData);
        }

        private void Raise(KeyCode key, IReusableData inputData)
        {
            if (HandleArrow != null)
                HandleArrow(key == KeyCode.DownArrow, inputData);
        }

        public void Fill(Input2Log log)
        {
            log.Add("UpDownArrowsConsumer held: " + held);
        }
    }
}
