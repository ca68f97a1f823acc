/*
 * Abstract contract for a color chooser: its color list, current color, selected index and change
 * event.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class ColorSelectorBase : MonoBehaviour
{
    public abstract event Action<Color> ColorChangeEvent;

    public abstract List<Color> AvailableColors { get; }
    public abstract Color CurrentColor { get; }
    public abstract int ColorNum { get; set; }
}
