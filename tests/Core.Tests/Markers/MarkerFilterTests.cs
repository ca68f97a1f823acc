/*
 * Checks MarkerFilter.IsFiltered and IsClashFiltered against issues built in memory, testing one
 * criterion at a time. The criteria are the status category, the search text over title and id,
 * tags matched as any or all, watchers, assignees, and clash categories. A true result means the
 * issue passes the filter.
 */
using System.Collections.Generic;
using vim;
using Xunit;

namespace Core.Tests.Markers
{
    /// <summary>C3d: MarkerFilter.IsFiltered, each criterion the issue list filters by.</summary>
    public class MarkerFilterTests
    {
        static Marker issue(string title, Marker.StatusEnum status, params string[] tags)
        {
            // Every issue has watchers w1 and w2 and is assigned to b, and the watcher and
            // assignee checks below rely on this.
            return new Marker { Title = title, Status = status, Tags = new List<string>(tags), Watchers = new List<string> { "w1@x.com", "w2@x.com" }, Assigned = "b@x.com" };
        }

        static Marker clashIssue(string category0, string category1)
        {
            var m = issue("clash", Marker.StatusEnum.Open);
            // Builds a clash with a single item that carries the two given categories.
            m.clash = new Marker.Clash(new SMarker.Clash { test = "T1", items = new List<SMarker.ClashItem> { new SMarker.ClashItem { category0 = category0, category1 = category1 } } });
            return m;
        }

        [Fact]
        public void StatusCategoryAndText()
        {
            var f = new MarkerFilter();
            Assert.True(f.IsFiltered(issue("Leak", Marker.StatusEnum.Open)));
            // A new filter uses NotClosed, so an open issue passes and a closed one does not.
            Assert.False(f.IsFiltered(issue("Leak", Marker.StatusEnum.Closed)));   // NotClosed by default
            f.category = MarkerFilter.Category.Closed;
            Assert.True(f.IsFiltered(issue("Leak", Marker.StatusEnum.Closed)));
            // The Closed category admits only Closed; Solved is left out.
            Assert.False(f.IsFiltered(issue("Leak", Marker.StatusEnum.Solved)));

            f.category = MarkerFilter.Category.NotClosed;
            f.subString = "lea";
            // The text match ignores case, so 'lea' finds 'Roof LEAK'.
            Assert.True(f.IsFiltered(issue("Roof LEAK", Marker.StatusEnum.Open)));
            Assert.False(f.IsFiltered(issue("Crack", Marker.StatusEnum.Open)));
            var byId = issue("Crack", Marker.StatusEnum.Open);
            byId.Id = 1742;
            // The text is also searched in the id, so '74' is found in 1742.
            f.subString = "74";
            Assert.True(f.IsFiltered(byId));
        }

        [Fact]
        public void TagsAnyOrAllWatchersAndAssignees()
        {
            var f = new MarkerFilter();
            f.tags.AddRange(new[] { "roof", "wall" });
            // By default every filter tag must be on the issue: roof alone fails, while roof
            // together with wall passes.
            Assert.False(f.IsFiltered(issue("a", Marker.StatusEnum.Open, "roof")));
            Assert.True(f.IsFiltered(issue("a", Marker.StatusEnum.Open, "roof", "wall")));
            f.tags_or = true;
            // With tags_or set, one matching tag is enough, but floor matches neither.
            Assert.True(f.IsFiltered(issue("a", Marker.StatusEnum.Open, "roof")));
            Assert.False(f.IsFiltered(issue("a", Marker.StatusEnum.Open, "floor")));

            f = new MarkerFilter();
            f.watchers.Add("w2@x.com");
            Assert.True(f.IsFiltered(issue("a", Marker.StatusEnum.Open)));
            f.watchers.Add("w3@x.com");
            // Every watcher in the filter must watch the issue. w2 passes, but adding w3, whom the
            // issue lacks, makes it fail.
            Assert.False(f.IsFiltered(issue("a", Marker.StatusEnum.Open)));

            f = new MarkerFilter();
            f.assigneds.Add("someone@x.com");
            Assert.False(f.IsFiltered(issue("a", Marker.StatusEnum.Open)));
            f.assigneds.Add("b@x.com");
            // A single matching assignee is enough, so adding b makes the issue pass.
            Assert.True(f.IsFiltered(issue("a", Marker.StatusEnum.Open)));
        }

        [Fact]
        public void ClashesOnlyNoAndClashProperties()
        {
            var f = new MarkerFilter { clashes = MarkerFilter.Clashes.Only };
            Assert.False(f.IsFiltered(issue("a", Marker.StatusEnum.Open)));
            Assert.True(f.IsFiltered(clashIssue("Walls", "Pipes")));
            // Only admits clash issues alone, and No turns them away.
            f.clashes = MarkerFilter.Clashes.No;
            Assert.False(f.IsFiltered(clashIssue("Walls", "Pipes")));

            f = new MarkerFilter();
            // clash_lists and clash_or are indexed by the ClashProp value cast to int.
            int cat = (int)Marker.ClashProp.category;
            f.clash_lists[cat].AddRange(new[] { "Walls", "Doors" });
            f.clash_or[cat] = true;
            // With clash_or set, either category of the item is enough, and Walls is in the list.
            Assert.True(f.IsClashFiltered(clashIssue("Walls", "Pipes")));
            f.clash_or[cat] = false;
            // Without clash_or, both categories must be in the list. Pipes is not, but Walls and
            // Doors both are.
            Assert.False(f.IsClashFiltered(clashIssue("Walls", "Pipes")));
            Assert.True(f.IsClashFiltered(clashIssue("Walls", "Doors")));
        }
    }
}
