/*
 * Exercises AlgoJtagDesignPpcOnce's mailbox calls against a PpcDevice. xUnit builds a new instance
 * for each test, so each gets a fresh device and wrapper with I/O power at 3.3 V and the helper
 * byte code loaded. Tests hold the helper in reset or drop I/O power to see how calls fail, and
 * compare results with the device's memory.
 */
using System;
using AlgoBase;
using AlgoFoundation;
using AlgoJtagDesignNxpPpcOnce;
using AlgoNxpPpc;
using AlgoPhy;
using Device;
using ViperExceptions;

namespace AlgoNxpPpc.Tests
{
    /// <summary>
    /// The mailbox API on the device stand-in, its helper started and the target powered.
    /// </summary>
    public class MailboxApiTests
    {
        private const uint RamAddress = 0x40080000;

        /// <summary>
        /// The JTAG ID set here is what InitializeOnce must report back.
        /// </summary>
        private readonly PpcDevice _device = new PpcDevice { JtagId = 0x0AD1C041 };
        private readonly AlgoJtagDesignPpcOnce _once;

        public MailboxApiTests()
        {
            _once = new AlgoJtagDesignPpcOnce(_device);
            _device.VioPowerUp(3.3f);
            // LoadByteCode leaves the helper running, since the first handshake succeeds with no
            // other call.
            MicroBlazeHandler.LoadByteCode(_once, _device);
        }

        [Fact]
        public void HandshakeNeedsTheHelperOutOfReset()
        {
            _once.HandshakeWithMbCodeAtStartup();

            // With the helper's reset line asserted, the handshake throws rather than returning a
            // status.
            _device.MBControl(MBControlE.MB_ASSERT_RESET, true);
            var exception = Assert.Throws<ViperException>(() => _once.HandshakeWithMbCodeAtStartup());
            Assert.Equal(ErrorCodes.EXCEPTION_ALGO_ERROR_MB_NOT_RESPONDING, exception.ErrorCode);
        }

        [Fact]
        public void InitializeOnceGivesTheJtagIdOnlyWithIoPower()
        {
            uint jtagId = 0;
            Assert.Equal(0u, _once.InitializeOnce(1000000, 0x11, 6, 100, 0, 0, 1, 2, 3, 4, 5, 6, ref jtagId));
            Assert.Equal(0x0AD1C041u, jtagId);
            Assert.Equal(0u, _once.WaitForDebugMode(100));

            _device.VioPowerDown();
            // 7 is a marker: with Vio down, InitializeOnce returns STATUS_IR_STS_ERROR and must
            // leave jtagId unchanged.
            jtagId = 7;
            Assert.Equal((uint)PpcStatusCode.STATUS_IR_STS_ERROR, _once.InitializeOnce(1000000, 0x11, 6, 100, 0, 0, 1, 2, 3, 4, 5, 6, ref jtagId));
            Assert.Equal(7u, jtagId);
        }

        [Fact]
        public void WordsAreWrittenReadAndVerified()
        {
            uint value = 0;
            Assert.Equal(0u, _once.WriteMem32(RamAddress, 0x12345678));
            Assert.Equal(0u, _once.ReadMem32(ref value, RamAddress));
            Assert.Equal(0x12345678u, value);
            // Mask 0xFF00FFFF leaves out bits 16 to 23, the only bits where 0x12FF5678 differs
            // from the stored 0x12345678, so the compare passes.
            Assert.False(_once.VerifyMem32(RamAddress, 0x12FF5678, 0xFF00FFFF).Fail);

            // With a full mask, a one-bit difference fails with STATUS_VERIFY_ERROR, and the
            // response text names the address and the value read.
            MbApiResponse response = _once.VerifyMem32(RamAddress, 0x12345679, 0xFFFFFFFF);
            Assert.True(response.Fail);
            Assert.Equal((uint)PpcStatusCode.STATUS_VERIFY_ERROR, response.ResponseValue);
            Assert.Contains("address 0x40080000", response.ResponseString);
            Assert.Contains("Actual value=0x12345678", response.ResponseString);
        }

        [Fact]
        public void MemoryIsLoadedReadAndVerifiedInChunks()
        {
            var data = new byte[2500];
            new Random(1).NextBytes(data);
            // 2500 bytes are loaded, read back and verified with the no-DMA calls; a 2498-byte
            // read, not a multiple of four, still returns exactly those bytes.
            Assert.Equal(0u, _once.LoadMemoryNoDma(RamAddress, 2500, data));
            var readBack = new byte[2500];
            Assert.Equal(0u, _once.ReadMemoryNoDma(RamAddress, 2500, readBack));
            Assert.Equal(data, readBack);
            Assert.Equal(data, _device.ReadBytes(RamAddress, 2500));
            Assert.Equal(0u, _once.VerifyMemoryNoDma(RamAddress, 2500, data));
            var shorter = new byte[2498];
            Assert.Equal(0u, _once.ReadMemoryNoDma(RamAddress, 2498, shorter));
            Assert.Equal(data[..2498], shorter);

            // After one changed byte, verify returns STATUS_VERIFY_ERROR; asking for 2501 bytes
            // into the 2500-byte array returns STATUS_BUFFER_SIZE_ERROR.
            data[2100] ^= 0xFF;
            Assert.Equal((uint)PpcStatusCode.STATUS_VERIFY_ERROR, _once.VerifyMemoryNoDma(RamAddress, 2500, data));
            Assert.Equal((uint)AlgoJtagDesignPpcOnce.MbStatusCodes.STATUS_BUFFER_SIZE_ERROR, _once.ReadMemoryNoDma(RamAddress, 2501, data));
        }

        [Fact]
        public void ACommandTheHelperNeverTakesThrows()
        {
            // A helper held in reset never answers StartVerifyFlashDma, which throws
            // MB_NOT_RESPONDING just as the handshake does.
            _device.MBControl(MBControlE.MB_ASSERT_RESET, true);
            var exception = Assert.Throws<ViperException>(() => _once.StartVerifyFlashDma(RamAddress, 4));
            Assert.Equal(ErrorCodes.EXCEPTION_ALGO_ERROR_MB_NOT_RESPONDING, exception.ErrorCode);
        }
    }
}
