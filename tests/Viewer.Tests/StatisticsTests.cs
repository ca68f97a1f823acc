using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using vim;
using Xunit;

namespace Viewer.Tests
{
    public class StatisticsTests
    {
        /// <summary>
        /// The statistics manager's send (SendStatistic, as a pause or the auto send starts it) played frame by
        /// frame against the cloud replacement: an event recorded while the send is underway is kept for the next one.
        /// </summary>
        [Fact]
        public void AnEventRecordedWhileASendIsUnderwayIsKeptForTheNextSend()
        {
            using (new CloudCalls())
            {
                Statistics.ClearStatistic();
                Statistics.AddStat(StatActionType.OpenProject, "project", "Harbor");
                var type = typeof(Platform).Assembly.GetType("StatisticsManager");
                var manager = new GameObject("Statistics").AddComponent(type);
                bool finished = false;
                var send = (IEnumerator)type.GetMethod("SendStatistic", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(manager, new object[] { (Action)(() => finished = true) });
                Assert.True(send.MoveNext(), "the send ended at once");
                Statistics.AddStat(StatActionType.CreateProject, "project", "Dock");
                ViewerJobsTests.FramesUntil(() => !send.MoveNext(), "end of the send");
                Assert.True(finished);
                string left = Statistics.SerializeStatistic();
                Assert.Contains("CreateProject", left);
                Assert.DoesNotContain("OpenProject", left);
            }
        }
    }
}
