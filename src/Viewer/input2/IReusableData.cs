/*
 * Input snapshot handed to consumers: read calls such as IsKeyDown, Consume calls for keys and
 * special buttons, modifier checks, deltaTime and ConsumeAllData.
 */
using KeyCode = UnityEngine.KeyCode;

namespace input2
{
    public interface IReusableData
    {
        bool anyKeyDown { get; }

        float deltaTime { get; }

        bool IsKeyDown(KeyCode key);

        bool IsKeyPressed(KeyCode key);

        bool ConsumeKeyDown(KeyCode key);

        KeyPress ConsumeKey(KeyCode key);

        bool ConsumeKey(KeyCode key, out KeyPress value);

        KeyPress GetKeyData(KeyCode key);

        bool anyInputFocused { get; }

        int pressedKeysCount { get; }

        bool AnyShiftPressed();

        bool AnyCtrlPressed();

        bool AnyAltPressed();

        KeyPress ConsumeBrowserBack();

        KeyPress ConsumeBrowserForward();

        KeyPress ConsumeXBoxUp();
        KeyPress ConsumeXBoxDown();
        KeyPress ConsumeVRUp();
        KeyPress ConsumeVRDown();

        void ConsumeAllData();
    }

    /// <summary>
    /// Refresh is declared only on this derived interface, so code given a plain IReusableData
    /// cannot refresh it.
    /// </summary>
    public interface IEditableReusableData : IReusableData
    {
        void Refresh();
    }
}
