/*
 * Checks that Md5 gives lowercase hex with two digits per byte, using the well-known MD5 digest of
 * "abc".
 */
using XFyun.Recognizer;
using Xunit;

namespace XFyun.Recognizer.Tests
{
    public class Md5Tests
    {
        [Fact]
        public void Md5IsLowercaseHexWithTwoDigitsEachByte()
        {
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", new XFyunRecognition().Md5("abc"));
        }
    }
}
