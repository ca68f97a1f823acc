/*
 * Runs a list of asynchronous tests in order, starting each one from the finish callback of the
 * one before; current is the index of the running test. Any result other than FAIL moves on to the
 * next test.
 */
using System;
using System.Collections.Generic;

/// <summary>Runs tests one after the other; fails at the first that fails, passes when all pass (or none).</summary>
public class MultiTest : ITest
{
    readonly List<ITest> tests;
    int current;
    Action<TestResult> onFinish;

    public MultiTest(List<ITest> tests)
    {
        this.tests = tests ?? new List<ITest>();
    }

    public bool IsRunning { get; private set; }
    public int Count { get { return tests.Count; } }

    public void Run(Action<TestResult> onFinish)
    {
        if (IsRunning)
            return;
        this.onFinish = onFinish;
        IsRunning = true;
        current = 0;
        RunNext();
    }

    void RunNext()
    {
        if (current >= tests.Count)
        {
            Finish(TestResult.OK);
            return;
        }
        tests[current].Run(result =>
        {
            if (result == TestResult.FAIL)
            {
                Finish(TestResult.FAIL);
                return;
            }
            ++current;
            RunNext();
        });
    }

    void Finish(TestResult result)
    {
        IsRunning = false;
        // The callback is taken and cleared before it is invoked. A callback that calls Run again
        // therefore keeps the new onFinish it sets.
        var callback = onFinish;
        onFinish = null;
        if (callback != null)
            callback(result);
    }
}
