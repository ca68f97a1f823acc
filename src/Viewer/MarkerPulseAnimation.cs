using System.Collections;
using UnityEngine;

/// <summary>
/// A simple component that animates the scale of a marker
/// </summary>
public class MarkerPulseAnimation : MonoBehaviour
{
    private Transform tr;

    /// <summary>
    /// A routine that describes the scaling animation
    /// </summary>
    Coroutine scaleRoutine;

    private Vector3 originalScale = Vector3.one;

    private void Awake()
    {
        tr = transform;
        // The scale is captured once, so pulses are relative to it. With 2 it runs 2 → 2.4 → 2.
        originalScale = tr.localScale;
    }

    /// <summary>
    /// Starts the scaling animation
    /// </summary>
    public void StartScaleAnimation()
    {
        // Stopping the old routine keeps two loops from writing the scale at once.
        if (scaleRoutine != null)
        {
            StopCoroutine(scaleRoutine);
            scaleRoutine = null;
        }

        scaleRoutine = StartCoroutine(Scale(1, 1.2f, SetScale));
    }


    /// <summary>
    /// Stops the scaling animation
    /// </summary>
    public void StopScaleAnimation()
    {
        if (scaleRoutine != null)
        {
            StopCoroutine(scaleRoutine);
            scaleRoutine = null;
            // The reset happens only if a pulse was running.
            SetScale(1);
        }
    }

    /// <summary>
    /// Sets the scale of a marker
    /// </summary>
    /// <param name="scale"></param>
    private void SetScale(float scale)
    {
        tr.localScale = originalScale * scale;
    }


    /// <summary>
    /// An animation for scaling marker
    /// </summary>
    /// <param name="scaleFrom"></param>
    /// <param name="scaleTo"></param>
    /// <param name="setScale"></param>
    /// <returns></returns>
    public static IEnumerator Scale(float scaleFrom, float scaleTo, System.Action<float> setScale)
    {
        float duration = 1f;

        // This never ends by itself. Each cycle lasts about 2 s until StopCoroutine is called.
        while (true)
        {
            float animTimeLeft = duration;
            while (animTimeLeft > 0)
            {
                animTimeLeft -= Time.deltaTime;
                // A long frame can make animTimeLeft negative and push progress past 1, so line
                // 262 snaps to the exact end value.
                float scaleValue = UIHelper.easeInOutCubic(scaleFrom, scaleTo, 1f - animTimeLeft / duration);

                setScale(scaleValue);
                yield return null;
            }

            setScale(scaleTo);

            animTimeLeft = duration;
            while (animTimeLeft > 0)
            {
                animTimeLeft -= Time.deltaTime;
                float scaleValue = UIHelper.easeInOutCubic(scaleTo, scaleFrom, 1f - animTimeLeft / duration);
                
                setScale(scaleValue);
                yield return null;
            }

            setScale(scaleFrom);
            yield return null;
        }

    }
}
