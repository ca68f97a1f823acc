/*
 * Throttles render refreshes. Callers use the static Call, which records a pending request on the
 * singleton instance at most once per frame. Update then runs SceneBuilder.RefreshRender only once
 * more than accumulateMs has passed since the last refresh, so a burst of requests collapses into
 * one refresh. The window follows the settings' screenshot interval.
 */
using System;
using UnityEngine;
using aux;

public class DisableScreenshot : MonoBehaviour
{
    [SerializeField]
    private float accumulateMs = 1000f;

    private DateTime lastDisableCall;
    private int calledFrame;

    private bool callDisable = false;
    void Start()
    {
        aux.Singleton<SettingsService>.Instance.CurrentSettings.ScreenShotIntervalChanged += CurrentSettings_ScreenShotIntervalChanged;
        RefreshAccumulateValue();
    }

    private void CurrentSettings_ScreenShotIntervalChanged(int obj)
    {
        RefreshAccumulateValue();
    }

    private void RefreshAccumulateValue()
    {
        // Half the screenshot interval, capped at 1000 ms: an interval of 600 gives 300, and an
        // interval of 5000 gives 2500, which is capped to 1000.
        this.accumulateMs = Mathf.Min(1000, 0.5f * aux.Singleton<SettingsService>.Instance.CurrentSettings.ScreenShotInterval);
    }

    private void AccumulateRequest()
    {
        if (Time.frameCount == calledFrame)
            return;

        calledFrame = Time.frameCount;

        if (!callDisable)
            callDisable = true;
    }

    void Update()
    {
        if(callDisable)
        {
            // lastDisableCall starts at the default DateTime, so the first pending request
            // refreshes on the first Update that sees it.
            if ((DateTime.Now - lastDisableCall).TotalMilliseconds > this.accumulateMs)
            {
                lastDisableCall = DateTime.Now;
                this.callDisable = false;
                SceneBuilder.RefreshRender();
            }

        }
    }

    public static void Call()
    {
        aux.Singleton<DisableScreenshot>.Instance.AccumulateRequest();
    }

}
