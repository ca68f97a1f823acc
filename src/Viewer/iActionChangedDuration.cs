using aux;
using iGUI;
using UnityEngine;

/// <summary>
/// Class iActionChangedDuration.
/// Implements <see cref="iGUIAction" />
/// </summary>
/// <seealso cref="iGUIAction" />
[RequireComponent(typeof(iGUILabel))]
public class iActionChangedDuration : iGUIAction
{
    /// <summary>
    /// The information
    /// </summary>
    private iGUILabel info;

    /// <summary>
    /// Awakes this instance.
    /// </summary>
    private void Awake()
    {
        info = GetComponent<iGUILabel>();
    }

    /// <summary>
    /// Acts the specified caller.
    /// </summary>
    /// <param name="caller">The caller.</param>
    public override void act(iGUIElement caller)
    {
        // Only a float slider caller updates the label; any other caller is ignored.
        iGUIFloatHorizontalSlider slider = caller as iGUIFloatHorizontalSlider;
        if (slider != null)
        {
            // The label shows the slider value formatted as a duration.
            info.label.text = TypeHelper.FormatDuration(slider.value);
        }
    }
}
