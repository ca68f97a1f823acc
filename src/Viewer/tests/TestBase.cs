using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A test run as a coroutine of steps (InnerRun, which may yield nested steps). CallFinish ends it
/// with a result; a run that reaches its end without one passes. The helpers give the logic the
/// tests drive (sheet logic, issues, issue tracker, settings).
/// </summary>
public abstract class TestBase : ITest
{
    /// <summary>Runs the coroutines of the tests.</summary>
    public class Runner : MonoBehaviour { }

    public const float OpenSheetTimeout = 30f;

    Action<TestResult> onFinish;
    bool finished;

    public bool IsRunning { get; private set; }
    public TestResult? Result { get; private set; }

    protected SheetFullscreenLogic sheetLogic { get { return SheetFullscreenLogic.Instance; } }
    protected Markers2 markers2 { get { return Markers2.Instance; } }
    protected IssueTrackerScreen issueTracker { get { return IssueTrackerScreen.Instance; } }
    protected GUIMarkersList markersList { get { return issueTracker.markersList; } }
    protected settings.Paramerters settings { get { return aux.Singleton<SettingsService>.Instance.CurrentSettings; } }

    public void Run(Action<TestResult> onFinish)
    {
        if (IsRunning)
            return;
        this.onFinish = onFinish;
        finished = false;
        Result = null;
        IsRunning = true;
        aux.Singleton<Runner>.Instance.StartCoroutine(Drive(InnerRun()));
    }

    protected abstract IEnumerator InnerRun();

    /// <summary>Ends the test with result; the steps left are not run.</summary>
    protected void CallFinish(TestResult result)
    {
        if (finished)
            return;
        finished = true;
        IsRunning = false;
        Result = result;
        if (result == TestResult.FAIL)
            Debug.LogWarning(GetType().Name + " failed");
        var callback = onFinish;
        onFinish = null;
        if (callback != null)
            callback(result);
    }

    /// <summary>Walks the steps, nested enumerators included, until the end or CallFinish.</summary>
    IEnumerator Drive(IEnumerator root)
    {
        var stack = new Stack<IEnumerator>();
        stack.Push(root);
        while (stack.Count > 0 && !finished)
        {
            var top = stack.Peek();
            bool moved;
            try
            {
                moved = top.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                CallFinish(TestResult.FAIL);
                yield break;
            }
            if (!moved)
            {
                stack.Pop();
                continue;
            }
            var nested = top.Current as IEnumerator;
            if (nested != null)
                stack.Push(nested);
            else
                yield return top.Current;
        }
        if (!finished)
            CallFinish(TestResult.OK);
    }

    /// <summary>Opens a sheet and waits until it is shown; fails after OpenSheetTimeout seconds.</summary>
    protected IEnumerator OpenSheetWithTimer(string sheetUUID)
    {
        sheetLogic.Open(new SheetOpenData(sheetUUID, SheetOpenData.Mode.NORMAL));
        float waited = 0f;
        while (!(sheetLogic.IsLoaded && sheetLogic.sheetDocument != null && sheetLogic.sheetDocument.UUID == sheetUUID))
        {
            if (waited > OpenSheetTimeout)
            {
                CallFinish(TestResult.FAIL);
                yield break;
            }
            yield return null;
            waited += Time.deltaTime;
        }
    }
}
