using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// An in-app test run as a coroutine: InnerRun walks the steps; a step that finds a wrong state
/// calls CallFinish(FAIL), which stops the run. A run that gets to its end is OK.
/// </summary>
public abstract class TestBase : ITest
{
    /// <summary>Runs the tests' coroutines (a hidden object made on first use).</summary>
    class Runner : MonoBehaviour
    {
    }

    static Runner runner;

    /// <summary>Seconds OpenSheetWithTimer waits for the sheet to load.</summary>
    protected float sheetLoadTimeout = 60f;

    Action<TestResult> onFinish;
    Coroutine routine;

    public bool IsRunning { get; private set; }

    protected settings.Paramerters settings { get { return aux.Singleton<SettingsService>.Instance.CurrentSettings; } }
    protected SheetFullscreenLogic sheetLogic { get { return aux.LSingleton<SheetFullscreenLogic>.Instance; } }
    protected IssueTrackerScreen issueTracker { get { return IssueTrackerScreen.Instance; } }
    protected Markers2 markers2 { get { return aux.Singleton<Markers2>.Instance; } }

    protected abstract IEnumerator InnerRun();

    public void Run(Action<TestResult> onFinish)
    {
        if (IsRunning)
            return;
        this.onFinish = onFinish;
        IsRunning = true;
        if (runner == null)
        {
            var go = new GameObject("tests runner");
            UnityEngine.Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<Runner>();
        }
        routine = runner.StartCoroutine(RunAll());
    }

    IEnumerator RunAll()
    {
        yield return InnerRun();
        CallFinish(TestResult.OK);
    }

    /// <summary>Ends the run with the result (once; later calls do nothing).</summary>
    protected void CallFinish(TestResult result)
    {
        if (!IsRunning)
            return;
        IsRunning = false;
        if (routine != null && runner != null)
            runner.StopCoroutine(routine);
        routine = null;
        Debug.Log(GetType().Name + ": " + result);
        if (onFinish != null)
            onFinish(result);
    }

    /// <summary>Opens the sheet and waits until it is loaded; fails the run when it is not in time.</summary>
    protected IEnumerator OpenSheetWithTimer(string sheetUUID)
    {
        bool loaded = false;
        var data = new SheetOpenData(sheetUUID, SheetOpenData.Mode.NORMAL);
        data.whenSheetLoadedArg = () => loaded = true;
        sheetLogic.Open(data);

        float waited = 0f;
        while (!loaded && waited < sheetLoadTimeout)
        {
            waited += Time.deltaTime;
            yield return null;
        }
        if (!loaded)
            CallFinish(TestResult.FAIL);
    }
}
