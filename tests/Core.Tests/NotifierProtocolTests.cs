/*
 * Checks the protobuf wire encoding of the notifier messages. MailOperation and ProjectOperation
 * must round-trip through bytes, unknown fields must be skipped, and a truncated field must throw.
 * The last test shows a room player's custom properties being merged and announced through
 * PropertiesChanged.
 */
using System.IO;
using Notifier.protocol;
using Xunit;

namespace Core.Tests
{
    public class NotifierProtocolTests
    {
        [Fact]
        public void MailOperation_RoundTripsThroughTheWireFormat()
        {
            // license_id 300 needs two varint bytes, project_id 1L << 40 needs more than 32 bits,
            // and the body includes byte 255.
            var mail = new MailOperation { code = 3, from = "a@local", to = "b@local", body = new byte[] { 1, 2, 255 }, license_id = 300, project_id = 1L << 40 };
            var back = MailOperation.Deserialize(MailOperation.SerializeToBytes(mail));
            Assert.Equal(3, back.code);
            Assert.Equal("a@local", back.from);
            Assert.Equal("b@local", back.to);
            Assert.Equal(new byte[] { 1, 2, 255 }, back.body);
            Assert.Equal(300, back.license_id);
            Assert.Equal(1L << 40, back.project_id);
        }

        [Fact]
        public void UnknownFieldsAreSkippedAndTruncationFails()
        {
            var ms = new MemoryStream();
            // The tag is 20 << 3 | 2 = 162. The written byte is 160 | 130 = 0xA2, which has the
            // continuation bit set, so 0xA2, 0x01 decode to 34 + 1 × 128 = 162. A length of 2 and
            // two payload bytes follow.
            ms.Write(new byte[] { (20 << 3) | 2 + 0x80, 0x01, 2, 9, 9 }, 0, 5); // field 20, length-delimited, unknown
            // Likewise 21 << 3 | 5 = 173 is written as 0xAD, 0x01 (45 + 128), followed by four
            // fixed32 bytes.
            ms.Write(new byte[] { (21 << 3) | 5 + 0x80, 0x01, 1, 2, 3, 4 }, 0, 6); // field 21, fixed32, unknown
            // Tag 18 is field 2, length-delimited, and carries one byte that the test expects to
            // land in from.
            ms.Write(new byte[] { 18, 1, (byte)'x' }, 0, 3);
            Assert.Equal("x", MailOperation.Deserialize(ms.ToArray()).from);

            // The length 5 claims more bytes than the single one that follows.
            Assert.Throws<EndOfStreamException>(() => MailOperation.Deserialize(new byte[] { 18, 5, (byte)'x' }));
        }
            [Fact]
        public void ProjectOperation_RoundTripsThroughTheWireFormat()
        {
            var back = ProjectOperation.Deserialize(ProjectOperation.SerializeToBytes(new ProjectOperation { code = 4, oldLicense = 12, newLicense = 300 }));
            Assert.Equal(4, back.code);
            Assert.Equal(12, back.oldLicense);
            Assert.Equal(300, back.newLicense);
        }

        // A room player's custom properties are set one change at a time; listeners hear each change.
        [Fact]
        public void PlayerPropertiesAreMergedAndAnnounced()
        {
            var room = new amazon.lib.Notifier.EvvirelRoom();
            var player = new amazon.lib.Notifier.EvvirelPlayer { ActorID = 2 };
            room.Players[2] = player;
            System.Collections.Generic.Dictionary<int, Obj> heard = null;
            // The handler keeps the dictionary of changes it is given.
            player.PropertiesChanged += (p, changed) => heard = changed;
            player.SetCustomProperties(new System.Collections.Generic.Dictionary<int, Obj> { { 25, new Obj(true) }, { 14, new Obj(60f) } });
            Assert.Same(player, room.GetPlayer(2));
            Assert.Null(room.GetPlayer(3));
            Assert.True(player.CustomProperties[25].asBool.val);
            Assert.Equal(60f, player.CustomProperties[14].asFloat.val);
            // Key 2 was never set, yet reading it gives 0 instead of throwing.
            Assert.Equal(0, player.CustomProperties[2].asInt.val);
            // Both changes arrive in one announcement.
            Assert.Equal(2, heard.Count);
            Assert.Equal(-1, player.MasterCameraActorID);
        }
    }
}
