/*
 * A test that runs asynchronously, reports whether it is running, and finishes with OK or FAIL.
 */
using System;

public enum TestResult { 
    OK,
    FAIL
}

public interface ITest
{
    bool IsRunning { get; }
    void Run(Action<TestResult> onFinish);
}
