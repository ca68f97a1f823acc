// Stand-in for Navisworks' clash detective API (Autodesk.Navisworks.Api.Clash): tests and their results
// kept in memory; edits (status, assignee, comments) change the stored results as the host's do.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api
{
    public enum CommentStatus { New, Active, Approved, Resolved }

    public class Comment
    {
        public string Body { get; }
        public string Author { get; }
        public CommentStatus Status { get; }
        public DateTime CreationDate { get; }
        public Comment(string body, CommentStatus status) : this(body, status, Environment.UserName) { }
        public Comment(string body, CommentStatus status, string author) { Body = body; Status = status; Author = author; CreationDate = DateTime.Now; }
    }

    public class CommentCollection : List<Comment>
    {
        public void CopyFrom(IEnumerable<Comment> from) { Clear(); AddRange(from); }
    }
}

namespace Autodesk.Navisworks.Api.Clash
{
    public enum ClashResultStatus { New, Active, Reviewed, Approved, Resolved }

    public class ClashResult : SavedItem
    {
        public ClashResultStatus Status { get; internal set; }
        public string AssignedTo { get; internal set; } = "";
        public string Description { get; set; } = "";
        public Point3D Center { get; set; } = new Point3D();
        public double Distance { get; set; }
        public ModelItem Item1 { get; set; }
        public ModelItem Item2 { get; set; }
        public DateTime? CreatedTime { get; set; } = DateTime.Now;
        public string ApprovedBy { get; set; } = "";
        public DateTime? ApprovedTime { get; set; }
        public CommentCollection Comments { get; internal set; } = new CommentCollection();
        /// <summary>The box around both items' overlap; set by the test that found the clash or by a caller.</summary>
        public BoundingBox3D BoundingBox { get; set; } = new BoundingBox3D();
        /// <summary>
        /// In this stub this is the item itself, while Navisworks can give the composite object
        /// above the item instead.
        /// </summary>
        public ModelItem CompositeItem1 => Item1;
        public ModelItem CompositeItem2 => Item2;
    }

    public class ClashResultGroup : GroupItem
    {
        public ClashResultStatus Status { get; internal set; }
        public string AssignedTo { get; internal set; } = "";
        public CommentCollection Comments { get; internal set; } = new CommentCollection();
    }

    public enum ClashTestType { Hard, HardConservative, Clearance, Duplicate }
    public enum ClashTestStatus { New, Ok, Old, Partial }

    public class ClashTest : GroupItem
    {
        public ClashTestType TestType { get; set; }
        public ClashTestStatus Status { get; set; }
        public double Tolerance { get; set; }
        public ModelItemCollection SelectionA { get; } = new ModelItemCollection();
        public ModelItemCollection SelectionB { get; } = new ModelItemCollection();
        public DateTime? LastRun { get; internal set; }
    }

    public class DocumentClashTests
    {
        public GroupItem TestsRoot { get; } = new GroupItem();
        public SavedItemCollection Tests => TestsRoot.Children;

        public SavedItem ResolveGuid(Guid guid) => TestsRoot.DescendantsAndSelf.FirstOrDefault(i => i.Guid == guid);

        public void TestsEditResultStatus(SavedItem result, ClashResultStatus status)
        {
            if (result is ClashResult r) r.Status = status;
            else if (result is ClashResultGroup g) g.Status = status;
        }

        public void TestsEditResultAssignedTo(SavedItem result, string assignedTo)
        {
            if (result is ClashResult r) r.AssignedTo = assignedTo;
            else if (result is ClashResultGroup g) g.AssignedTo = assignedTo;
        }

        public void TestsEditResultComments(SavedItem result, CommentCollection comments)
        {
            var copy = new CommentCollection();
            copy.CopyFrom(comments);
            if (result is ClashResult r) r.Comments = copy;
            else if (result is ClashResultGroup g) g.Comments = copy;
        }

        /// <summary>
        /// Runs a hard test: every pair of geometric items of selection A and B whose boxes overlap
        /// (by more than the tolerance) becomes a result; results already found keep their status.
        /// </summary>
        public void TestsRunTest(ClashTest test)
        {
            var old = test.Children.OfType<ClashResult>().ToList();
            var a = test.SelectionA.SelectMany(i => i.DescendantsAndSelf).Where(i => i.HasGeometry).ToList();
            var b = test.SelectionB.SelectMany(i => i.DescendantsAndSelf).Where(i => i.HasGeometry).ToList();
            int n = old.Count;
            // TestType is not read here, so Clearance and Duplicate tests run the same box-overlap
            // check. Navisworks instead tests the items' triangles and applies each test type's
            // own rule.
            foreach (var i1 in a)
                foreach (var i2 in b)
                {
                    if (i1 == i2) continue;
                    var b1 = i1.BoundingBox(); var b2 = i2.BoundingBox();
                    double dx = Math.Min(b1.Max.X, b2.Max.X) - Math.Max(b1.Min.X, b2.Min.X);
                    double dy = Math.Min(b1.Max.Y, b2.Max.Y) - Math.Max(b1.Min.Y, b2.Min.Y);
                    double dz = Math.Min(b1.Max.Z, b2.Max.Z) - Math.Max(b1.Min.Z, b2.Min.Z);
                    if (dx <= test.Tolerance || dy <= test.Tolerance || dz <= test.Tolerance) continue;
                    // Earlier results are left as they were even when their items no longer
                    // overlap. A Navisworks re-run sets results it no longer finds to Resolved.
                    if (old.Any(r => r.Item1 == i1 && r.Item2 == i2)) continue;
                    var box = new BoundingBox3D(new Point3D(Math.Max(b1.Min.X, b2.Min.X), Math.Max(b1.Min.Y, b2.Min.Y), Math.Max(b1.Min.Z, b2.Min.Z)),
                        new Point3D(Math.Min(b1.Max.X, b2.Max.X), Math.Min(b1.Max.Y, b2.Max.Y), Math.Min(b1.Max.Z, b2.Max.Z)));
                    test.Children.Add(new ClashResult
                    {
                        DisplayName = "Clash" + (++n),
                        Item1 = i1, Item2 = i2, BoundingBox = box, Center = box.Center,
                        Distance = -Math.Min(dx, Math.Min(dy, dz)),
                    });
                }
            test.Status = ClashTestStatus.Ok;
            test.LastRun = DateTime.Now;
        }
    }

    public class DocumentClash
    {
        public DocumentClashTests TestsData { get; } = new DocumentClashTests();
    }
}
