/*
 * Text control that switches to single-line input after base setup.
 */
using UnityEngine;

using ui.text;

public class OnelineFieldNotAcceptEnter : TextControl
{
    protected override void Awake()
    {
        base.Awake();
        this.multiline = false;
    }
}
