/*
 * Turns a fully built issue into an SMarker and checks that it survives a trip through protobuf
 * bytes and one through JSON, comments and change records included. It also checks how Marker
 * orders comments and replaces one by GUID, and that snapshot links survive repeated JSON writes.
 * NewIssue is internal because the BCF tests also use it as a ready-made issue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LitJson;
using vim;
using Xunit;

namespace Core.Tests.Markers
{
    /// <summary>C3b: an issue as protobuf and as JSON, comments, change records and snapshots included.</summary>
    public class SMarkerTests
    {
        internal static Marker NewIssue()
        {
            // The issue carries one of each kind of view data: a camera at (1, 2, 3), a snapshot
            // buffer, a selection with id 42, a section plane at distance -2.5 and a line ending
            // at (1, 1, 1). The asserts below look for these values.
            var m = new Marker("a@x.com", null,
                new Marker.CameraTransform(Marker.CameraTransform.CameraType.Perspective, new Vector3(1, 2, 3), new Vector3(0, 0, 1), new Vector3(0, 1, 0), 60, 1),
                new Marker.Snapshot("shot.png", new MemoryStream(new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2 }), null, 0),
                new List<Marker.Selection> { new Marker.Selection("wall-1", 42) },
                new List<Marker.Plane> { new Marker.Plane(new Vector3(0, 1, 0), -2.5f) }, null,
                new List<Marker.Line> { new Marker.Line(0xff0000, new Vector3(0, 0, 0), new Vector3(1, 1, 1)) }, null);
            m.Title = "Leak";
            m.Status = Marker.StatusEnum.InProgress;
            m.Assigned = "b@x.com";
            m.Tags = new List<string> { "roof" };
            m.Watchers = new List<string> { "c@x.com" };
            m.Priority = Marker.PriorityEnum.Major;
            // Adds two comments, a text comment and a change record whose previous and new markers
            // differ in Title.
            m.addComments(new List<Marker.Comment> { new Marker.TextComment("a@x.com", "first") });
            m.addComments(new List<Marker.Comment> { new Marker.DiffComment { Fields = Marker.Field.Title, Prev = new Marker { Title = "old" }, New = new Marker { Title = "Leak" } } });
            return m;
        }

        [Fact]
        public void Protobuf_RoundTripKeepsFieldsCommentsAndChanges()
        {
            SMarker s = NewIssue().create();
            // buffer_original is set on the SMarker after create, so the round trip has known
            // snapshot bytes to compare.
            s.snapshot.buffer_original = new byte[] { 7, 8, 9 };
            SMarker back = SMarker.Deserialize(SMarker.SerializeToBytes(s));

            Assert.Equal(s.guid, back.guid);
            Assert.Equal("Leak", back.title);
            Assert.Equal(SMarker.StatusEnum.InProgress, back.status);
            Assert.Equal(SMarker.PriorityEnum.Major, back.priority);
            Assert.Equal(new[] { "roof" }, back.tags);
            Assert.Equal(2f, back.camera.position.y);
            Assert.Equal(42, back.selections[0].unique_evvirel_id);
            Assert.Equal(-2.5f, back.sectioncuts[0].dist);
            Assert.Equal(1f, back.lines[0].end.z);
            Assert.Equal("shot.png", back.snapshot.filename);
            Assert.Equal(new byte[] { 7, 8, 9 }, back.snapshot.buffer_original);
            // Both comments keep their order and kind: index 0 is the text and index 1 is the
            // Title change with both markers.
            Assert.Equal(2, back.comments.Count);
            Assert.Equal("first", back.comments[0].text);
            Assert.Equal(SMarker.Field.Title, back.comments[1].differences);
            Assert.Equal("old", back.comments[1].prev_marker.title);
            Assert.Equal("Leak", back.comments[1].new_marker.title);
        }

        [Fact]
        public void Json_RoundTripKeepsFieldsAndComments()
        {
            SMarker s = NewIssue().create();
            // The JSON text is parsed with LitJson before SMarker.FromJson reads it.
            SMarker back = SMarker.FromJson(JsonMapper.ToObject(SMarker.ToJson(s, true, false)));
            Assert.Equal("Leak", back.title);
            Assert.Equal("b@x.com", back.assigned);
            Assert.Equal(SMarker.StatusEnum.InProgress, back.status);
            Assert.Equal(new[] { "c@x.com" }, back.watchers);
            Assert.Equal(3f, back.camera.position.z);

            // The comment list is serialized on its own and read back with CommentsFromJson.
            var comments = SMarker.CommentsFromJson(JsonMapper.ToObject(SMarker.ToJson(s.comments, false)));
            Assert.Equal("first", comments[0].text);
            Assert.Equal(SMarker.Field.Title, comments[1].differences);
            Assert.Equal("old", comments[1].prev_marker.title);
        }

        [Fact]
        public void Comments_AreOrderedByServerIdThenLocalTime()
        {
            SMarker s = NewIssue().create();
            var late = new SMarker.Comment { type = SMarker.Comment.CommentType.Text, text = "local late", created = new DateTime(2030, 1, 2), GUID = Guid.NewGuid() };
            var early = new SMarker.Comment { type = SMarker.Comment.CommentType.Text, text = "local early", created = new DateTime(2030, 1, 1), GUID = Guid.NewGuid() };
            var two = new SMarker.Comment { type = SMarker.Comment.CommentType.Text, text = "server 2", id = 2, created = new DateTime(2031, 1, 1), GUID = Guid.NewGuid() };
            var one = new SMarker.Comment { type = SMarker.Comment.CommentType.Text, text = "server 1", id = 1, created = new DateTime(2032, 1, 1), GUID = Guid.NewGuid() };
            // Replaces NewIssue's comments with four in mixed order: two with server ids, whose
            // created dates are later than the others, and two without ids.
            s.comments = new List<SMarker.Comment> { late, two, early, one };

            var m = new Marker(s);
            var texts = m.orderComments.ConvertAll(c => ((Marker.TextComment)c).Text);
            // Comments with server ids come first by ascending id, even though 'server 1' has the
            // latest date, and the local ones follow by created date.
            Assert.Equal(new[] { "server 1", "server 2", "local early", "local late" }, texts);

            // The same GUID updates the comment in place instead of adding one.
            late.text = "edited";
            // Because the GUID already exists, insertComments returns one comment for the one
            // given and the count stays at 4.
            Assert.Single(m.insertComments(new List<SMarker.Comment> { late }));
            Assert.Equal(4, m.orderComments.Count);
            Assert.Equal("edited", ((Marker.TextComment)m.orderComments[3]).Text);
        }

        [Fact]
        public void Json_ASecondWriteStillCarriesTheSnapshotLinks()
        {
            SMarker s = NewIssue().create();
            s.snapshot.links = new SMarker.Snapshot.LinksStruct { original = "https://files.example.test/o.png", small = "https://files.example.test/s.png" };
            // The first ToJson stands for an upload. The second call must still carry the original
            // link, and the small link on the object stays unchanged.
            SMarker.ToJson(s, true, false);                              // an upload that is then sent again
            Assert.Contains("https://files.example.test/o.png", SMarker.ToJson(s, true, false));
            Assert.Equal("https://files.example.test/s.png", s.snapshot.links.small);
        }
    }
}
