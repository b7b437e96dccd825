/*
 * Checks hex formatting both ways: bytes written in dot-separated groups of the given size, with a
 * short last group, and hex text read back, where a pair that is not hex becomes zero.
 */
using XUtils.BytesAndBits;
using Xunit;

namespace HomeTech.Tests
{
    public class BytesUtilsTests
    {
        [Fact]
        public void MacIsSeparatedInGroupsAndAPairThatIsNotHexGivesZero()
        {
            Assert.Equal("AABB.CCDD.EEFF", BytesUtils01.BytesToStringSeparated(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF }, 2));
            Assert.Equal("AA.BB.CC.DD.EE.FF", BytesUtils01.BytesToStringSeparated(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF }, 1));
            Assert.Equal("AABB.CCDD.EE", BytesUtils01.BytesToStringSeparated(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE }, 2));
            Assert.Equal(new byte[] { 0x12, 0x00, 0x34 }, "12ZZ34".StringToBytes());
        }
    }
}
