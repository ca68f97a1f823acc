/*
 * Setting Value to a different number marks the layout as stale, and on a later Unity Update, once
 * the object's transform is visible, the subclass's UpdateLayout runs once and the mark is
 * cleared. Equal assignments are ignored, and several changes between frames lead to a single
 * UpdateLayout call.
 */
using aux;
using UnityEngine;

internal abstract class LayoutChangable : MonoBehaviour
{
    protected int _value;

    private bool _doesNeedUpdateLayout;

    protected abstract void UpdateLayout();

    public int Value
    {
        get { return _value; }
        set
        {
            if (_value == value)
            {
                return;
            }

            _value = value;
            FireNeedUpdateLayout();
        }
    }

    private void Update()
    {
        if (!UIHelper.IsVisible(transform))
        {
            return;
        }

        if (!_doesNeedUpdateLayout)
        {
            return;
        }

        UpdateLayout();
        _doesNeedUpdateLayout = false;
    }

    private void FireNeedUpdateLayout()
    {
        _doesNeedUpdateLayout = true;
    }
}
