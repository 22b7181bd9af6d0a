/*
 * Checks how TagLog formats tag data for display. Bytes appear as hyphen-separated hex and as
 * text. A UID shows a fixed label instead of text. An error shows "Error", followed by the code
 * name when a code is set.
 */
using Xunit;

namespace FentaTia.Tests
{
    public class TagLogTests
    {
        [Fact]
        public void DataShowsAsHexAndText()
        {
            var log = new TagLog { Data = new byte[] { 0x41, 0x42, 0x0A } };

            Assert.Equal("41-42-0A", log.DataHex);
            // 0x0A comes out as a real line feed in the text, not as an escape.
            Assert.Equal("AB\n", log.DataAscii);
        }

        [Fact]
        public void UidShowsTheLabelFromTheResources()
        {
            var log = new TagLog { Data = new byte[] { 0xE0, 0x04 }, IsUID = true };

            Assert.Equal("E0-04", log.DataHex);
            // For a UID the hex still shows while the text column shows only the label.
            Assert.Equal("(UID)", log.DataAscii);
        }

        [Fact]
        public void ErrorShowsItsCode()
        {
            var withCode = new TagLog { IsError = true, Code = SolviLia.TagErrorCodes.UnableReadSpecifiedBlock };
            var withoutCode = new TagLog { IsError = true };

            Assert.Equal("Error: UnableReadSpecifiedBlock", withCode.DataHex);
            // Without a code, the hex column holds just "Error" and the text column is empty
            // rather than null.
            Assert.Equal("Error", withoutCode.DataHex);
            Assert.Equal(string.Empty, withoutCode.DataAscii);
        }
    }
}
