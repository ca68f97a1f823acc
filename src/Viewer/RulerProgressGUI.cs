/*
 * Progress panel for a ruler operation, with a percent label, a slider and a cancel button. It
 * registers itself with Input2 as a blocker, reports IsActive from Visible, and consumes all input
 * data it is given. Showing or hiding it also sets the top toolbar's forced-hide flag and tells
 * RulerWindow, which hides its bottom toolbar while progress shows.
 */
using input2;
using System;
using aux;
using UnityEngine;

public class RulerProgressGUI : MonoBehaviour, IToggleConsumer
{
    public event Action GuiCancelEvent = () => { };

    [SerializeField]
    private Canvas canvas;
    [SerializeField]
    private UnityEngine.UI.Button cancel;
    [SerializeField]
    private UnityEngine.UI.Text percent;
    [SerializeField]
    private UnityEngine.UI.Slider slider;

    private void Awake()
    {
        cancel.onClick.AddListener(HandleCancel);
        LSingleton<Input2>.Instance.RegisterBlocker(this);
    }

    public bool Visible
    {
        get
        {
            // Without a canvas the whole GameObject is shown or hidden; otherwise only the canvas
            // is toggled.
            if (canvas == null)
                return gameObject.activeSelf;
            else
                return canvas.enabled;
        }
        set
        {
            if (canvas == null)
            {
                gameObject.SetActive(value);
            }
            else
            {
                canvas.enabled = value;
                canvas.pixelPerfect = value;
            }
            Singleton<SuperTopToolbar>.Instance.forceHideOnRulerProgress = value;
            Singleton<RulerWindow>.Instance.OnRulerProgressVisibilityChanged(value);
        }
    }

    public void SetProgress(float value)
    {
        float perc = value;
        // value is a 0 to 1 fraction and the label rounds up, so 0.423 shows 43 %.
        percent.text = string.Format("{0} %", Mathf.CeilToInt(perc * 100));
        slider.value = perc;
    }

    private void HandleCancel()
    {
        // The panel is hidden before the event is raised; the empty default handler makes the call
        // safe without subscribers.
        Visible = false;
        GuiCancelEvent();
    }

    bool IToggleConsumer.IsActive
    {
        get
        {
            return Visible;
        }

    }

    void IConsumer.Consume(IReusableData inputData)
    {
        inputData.ConsumeAllData();
    }

    void IConsumer.Fill(Input2Log log)
    {

    }


}
