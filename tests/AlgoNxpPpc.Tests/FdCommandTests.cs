/*
 * Calls AlgoPpcFdCommand directly on a started TestHost, checking that write, blank check, CRC
 * verify and erase return 0 on success and an SsdErrorCode status otherwise.
 */
using System.IO.Hashing;
using AlgoNxpPpc.StmSpc58;

namespace AlgoNxpPpc.Tests
{
    public class FdCommandTests
    {
        [Fact]
        public void FlashDriverProgramsChecksErasesAndVerifies()
        {
            var host = new TestHost();
            host.Start();
            var fdCommand = new AlgoPpcFdCommand(host.Parms);
            SsdConfig ssdConfig = host.Parms.SsdConfigurations[0];
            const uint address = (uint)Spc58Const.CODE_FLASH_START_ADDRESS;
            byte[] data = TestHost.RandomData(0x100, 4);

            // Only the first 0x100 bytes are written, so the blank check of the first 0x1000 bytes
            // fails while the next 0x1000 bytes are still blank.
            Assert.Equal(0u, fdCommand.WriteFlash(ssdConfig, PpcConst.SELECT_ALL_SECTORS, 0, address, 0x100, data));
            Assert.Equal(data, host.Device.ReadBytes(address, 0x100));
            Assert.Equal((uint)SsdErrorCode.C55_ERROR_NOT_BLANK, fdCommand.BlankCheck(address, 0x1000));
            Assert.Equal(0u, fdCommand.BlankCheck(address + 0x1000, 0x1000));

            // The expected value is the standard CRC-32 of the data from System.IO.Hashing;
            // flipping its lowest bit must give C55_ERROR_VERIFY.
            Assert.Equal(0u, fdCommand.CrcVerify(address, 0x100, Crc32.HashToUInt32(data)));
            Assert.Equal((uint)SsdErrorCode.C55_ERROR_VERIFY, fdCommand.CrcVerify(address, 0x100, Crc32.HashToUInt32(data) ^ 1));

            Assert.Equal(0u, fdCommand.EraseAllSectors(ssdConfig, host.Parms.EraseTimeout));
            Assert.Equal(0u, fdCommand.BlankCheck(address, 0x1000));
        }
    }
}
