using UnityEngine;

/// <summary>
/// Starts a test from the scene: tick run in the inspector (or call Run); the result is logged.
/// </summary>
public abstract class TestMonoContainer : MonoBehaviour
{
    [SerializeField]
    protected bool run;

    ITest test;

    public TestResult? LastResult { get; private set; }
    public bool IsRunning { get { return test != null && test.IsRunning; } }

    protected abstract ITest CreateTest();

    protected virtual void Update()
    {
        if (run)
        {
            run = false;
            Run();
        }
    }

    public void Run()
    {
        if (IsRunning)
            return;
        test = CreateTest();
        LastResult = null;
        var name = GetType().Name;
        test.Run(result =>
        {
            LastResult = result;
            Debug.Log(name + ": " + result);
        });
    }
}
