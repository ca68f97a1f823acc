/*
 * Checks conversion from logical to visual order. A right-to-left word is reversed and moved to
 * the left of the Latin run it followed, and plain Latin text is unchanged. With ArabicDigits, the
 * number is written in Arabic-Indic digits and placed first.
 */
using RTL;
using Xunit;

namespace Viewer.Tests
{
    public class RtlTests
    {
        [Fact]
        public void RightToLeftLinesAreLaidOutFromTheRightAndLatinRunsKeepTheirOrder()
        {
            Assert.Equal("םולש abc", RTLService.Convert("abc שלום", NumberFormat.Default, ConvertDirection.Logical2Visual));
            Assert.Equal("plain text", RTLService.Convert("plain text", NumberFormat.ArabicDigits, ConvertDirection.Logical2Visual));
            Assert.Equal("\u0661\u0662 ןוילג", RTLService.Convert("גליון 12", NumberFormat.ArabicDigits, ConvertDirection.Logical2Visual));
        }
    }
}
