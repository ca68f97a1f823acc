using System.Collections.Generic;
using UnityEngine;

/// <summary>Keys pressed down this frame (sent through Events).</summary>
public class KeyboardButtonsDown
{
    public HashSet<KeyCode> buttons = new HashSet<KeyCode>();
}
