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
            ms.Write(new byte[] { (20 << 3) | 2 + 0x80, 0x01, 2, 9, 9 }, 0, 5); // field 20, length-delimited, unknown
            ms.Write(new byte[] { (21 << 3) | 5 + 0x80, 0x01, 1, 2, 3, 4 }, 0, 6); // field 21, fixed32, unknown
            ms.Write(new byte[] { 18, 1, (byte)'x' }, 0, 3);
            Assert.Equal("x", MailOperation.Deserialize(ms.ToArray()).from);

            Assert.Throws<EndOfStreamException>(() => MailOperation.Deserialize(new byte[] { 18, 5, (byte)'x' }));
        }
    }
}
