using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LightWeightSaga
{
    public enum WorkResult
    {
        Succeeded,
        Failed,
        Compensated,
    }

    /// <summary>What one activity of a routing slip did.</summary>
    public class WorkLog
    {
        public string ActivityType { get; private set; }
        public WorkResult Result { get; private set; }
        public string ErrorMessage { get; private set; }

        public WorkLog(string activityType, WorkResult result, string errorMessage = null)
        {
            ActivityType = activityType;
            Result = result;
            ErrorMessage = errorMessage;
        }
    }

    /// <summary>
    /// One step of a routing slip, run as a coroutine: it reports success or failure (with a
    /// message) through done. Compensate undoes a step that succeeded when a later one failed.
    /// </summary>
    public abstract class Activity
    {
        public virtual string ActivityType
        {
            get { return GetType().Name; }
        }

        public abstract IEnumerator Do(Action<bool, string> done);

        public virtual IEnumerator Compensate()
        {
            yield break;
        }
    }

    /// <summary>
    /// A list of activities run in order on a host; when one fails, the ones that succeeded are
    /// compensated in reverse order. Runs once: then IsCompleted, and onFinish gets the logs.
    /// </summary>
    public class RoutingSlip
    {
        readonly List<Activity> activities;

        public bool IsCompleted { get; private set; }

        public RoutingSlip(IEnumerable<Activity> activities)
        {
            this.activities = new List<Activity>(activities);
        }

        public IEnumerator Process(MonoBehaviour host, Action<IEnumerable<WorkLog>> onFinish)
        {
            var logs = new List<WorkLog>();
            var done = new Stack<Activity>();
            foreach (var activity in activities)
            {
                bool finished = false;
                bool ok = false;
                string error = null;
                yield return host.StartCoroutine(activity.Do((success, message) =>
                {
                    finished = true;
                    ok = success;
                    error = message;
                }));
                if (!finished)
                {
                    ok = false;
                    error = "The activity ended without a result";
                }
                logs.Add(new WorkLog(activity.ActivityType, ok ? WorkResult.Succeeded : WorkResult.Failed, error));
                if (ok)
                {
                    done.Push(activity);
                    continue;
                }
                while (done.Count > 0)
                {
                    var undo = done.Pop();
                    yield return host.StartCoroutine(undo.Compensate());
                    logs.Add(new WorkLog(undo.ActivityType, WorkResult.Compensated));
                }
                break;
            }
            IsCompleted = true;
            if (onFinish != null)
            {
                onFinish(logs);
            }
        }
    }
}
