/*
 * Runs callbacks later by starting coroutines on one shared component instance that the static
 * methods reach.
 */
using System.Collections;
using UnityEngine;

public class DelayedCall : MonoBehaviour {

  private static DelayedCall instance { get { return aux.Singleton<DelayedCall>.Instance; } }

  public static void CallNextFrame(System.Action callback) {
    instance.StartCoroutine(GetNextFrameRoutine(callback));
  }
  public static void CallInSeconds(float seconds, System.Action callback) {
    instance.StartCoroutine(GetSecondsRoutine(seconds, callback));
  }

  private static IEnumerator GetNextFrameRoutine(System.Action callback) {
    // Resumes after the current frame has finished rendering.
    yield return new WaitForEndOfFrame();
    // A null callback is skipped.
    callback?.Invoke();
  }

  private static IEnumerator GetSecondsRoutine(float seconds, System.Action callback) {
    // WaitForSeconds counts scaled game time.
    yield return new WaitForSeconds(seconds);
    callback?.Invoke();
  }
}
