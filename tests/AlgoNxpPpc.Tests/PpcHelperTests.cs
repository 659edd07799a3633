/*
 * Checks PpcHelper's word and byte-array conversions in both byte orders at an offset, its hex
 * string forms, and the exception raised when a word would run past the array end.
 */
using AlgoFoundation;
using ViperExceptions;

namespace AlgoNxpPpc.Tests
{
    public class PpcHelperTests
    {
        [Fact]
        public void WordsAndByteArraysConvertInBothByteOrders()
        {
            var bytes = new byte[] { 0x00, 0x78, 0x56, 0x34, 0x12 };
            // From offset 1 the bytes 78 56 34 12 read as 0x12345678 little-endian and as
            // 0x78563412 big-endian.
            Assert.Equal(0x12345678u, PpcHelper.UintFromByteArray(bytes, 1));
            Assert.Equal(0x78563412u, PpcHelper.UintFromByteArrayBigEndian(bytes, 1));

            var little = new byte[6];
            PpcHelper.ByteArrayFromUint(0x12345678, ref little, 2);
            Assert.Equal(new byte[] { 0, 0, 0x78, 0x56, 0x34, 0x12 }, little);

            var big = new byte[6];
            PpcHelper.ByteArrayFromUintBigEndian(0x12345678, ref big, 2);
            Assert.Equal(new byte[] { 0, 0, 0x12, 0x34, 0x56, 0x78 }, big);
        }

        [Fact]
        public void ByteArraysGiveHexStrings()
        {
            // Each byte becomes two uppercase hex digits; the second form puts the given prefix
            // before every byte.
            var bytes = new byte[] { 0x1A, 0x2B, 0x03 };
            Assert.Equal("1A2B03", PpcHelper.ConvertByteArrayToHexString(bytes));
            Assert.Equal("0x1A0x2B0x03", PpcHelper.ConvertByteArrayToString(bytes, "0x"));
        }

        [Fact]
        public void WritingAWordPastTheArrayEndThrows()
        {
            // Offset 2 in a five-byte array leaves room for only three bytes, so both writers
            // throw a ViperException with code PPC_CRC_ERROR.
            var bytes = new byte[5];
            Assert.Equal(ErrorCodes.PPC_CRC_ERROR, Assert.Throws<ViperException>(() => PpcHelper.ByteArrayFromUint(1, ref bytes, 2)).ErrorCode);
            Assert.Equal(ErrorCodes.PPC_CRC_ERROR, Assert.Throws<ViperException>(() => PpcHelper.ByteArrayFromUintBigEndian(1, ref bytes, 2)).ErrorCode);
        }
    }
}
