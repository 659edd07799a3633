using System;
using AlgoFoundation;
using AlgoNxpPpc.StmSpc58;
using Example;
using ViperExceptions;

namespace AlgoNxpPpc.Tests
{
    /// <summary>
    /// The jobs through AlgoPpc on the device stand-in, run as the example's host runs them.
    /// </summary>
    public class AlgoPpcTests
    {
        /// <summary>
        /// Both addresses are cast to uint because the device and flash driver calls they feed here
        /// take uint addresses.
        /// </summary>
        private const uint CodeFlashAddress = (uint)Spc58Const.CODE_FLASH_START_ADDRESS;
        private const uint UtestAddress = (uint)Spc58Const.UTEST_START_ADDRESS;

        #region Power, setup and initialize

        [Fact]
        public void PowerUpSetsPinsThenSupplies()
        {
            var host = new TestHost();
            host.Algo.PreRegionOperations[0].Run();
            Assert.False(host.Device.GetPin("EX10") || host.Device.GetPin("EX18"));
            Assert.True(host.Device.GetPin("EX9") && host.Device.GetPin("EX5") && host.Device.GetPin("EX17"));
            Assert.Equal(host.Parms.VddCoreVoltage, host.Device.Vcc);
            Assert.Equal(3.3f, host.Device.Vio);

            // A core voltage of 0.5 V is expected to leave Vcc at zero while Vio still comes up,
            // so power-up does not apply such a low core supply.
            var lowCore = new TestHost(parms => parms.VddCoreVoltage = 0.5f);
            lowCore.Algo.PreRegionOperations[0].Run();
            Assert.Equal(0f, lowCore.Device.Vcc);
            Assert.Equal(3.3f, lowCore.Device.Vio);
        }

        [Fact]
        public void PowerDownHoldsTheHelperAndDropsSupplies()
        {
            var host = new TestHost();
            // Start first, so the helper is running and both supplies are up before power-down
            // reverses them.
            host.Start();
            host.Algo.PostRegionOperations[0].Run();
            Assert.True(host.Device.MbInReset);
            Assert.False(host.Device.GetPin("EX10") || host.Device.GetPin("EX18"));
            Assert.Equal(0f, host.Device.Vcc);
            Assert.Equal(0f, host.Device.Vio);
        }

        [Fact]
        public void SetupStartsTheHelper()
        {
            var host = new TestHost();
            // Power-up alone leaves the helper in reset; only setup at index 1 releases it, so
            // mailbox work needs both, in that order.
            host.Algo.PreRegionOperations[0].Run();
            Assert.True(host.Device.MbInReset);
            host.Algo.PreRegionOperations[1].Run();
            Assert.False(host.Device.MbInReset);
        }

        [Fact]
        public void InitializeReadsMidr1SetsRegistersAndLoadsTheFlashDriver()
        {
            byte[] image = TestHost.RandomData(0x100, 1);
            var host = new TestHost(parms => parms.FlashDriver.App = image);
            host.Start();
            Assert.Equal(Spc58Const.MIDR1_PARTNUM_SPC58N << 16, host.Parms.Midr1.Value);
            Assert.Equal(0x10Au, host.Device.ReadWord(Program.CheckedRegisterAddress));
            Assert.Equal(image, host.Device.ReadBytes(host.Parms.FlashDriver.DestinationAddress, 0x100));

            // A register check that expects 0x10B fails against the 0x10A the device holds, and
            // the message gives the actual value as eight hex digits.
            var failing = new TestHost(parms => parms.RegisterCheckings = new[] { new Register(Program.CheckedRegisterAddress, 0x10B, 0xFFFF) });
            var exception = Assert.Throws<ViperException>(() => failing.Start());
            Assert.Equal(ErrorCodes.Api_VerifyMemoryFailed, exception.ErrorCode);
            Assert.Contains("Actual value=0x0000010A", exception.Message);
        }

        #endregion

        #region Erase

        /// <summary>
        /// Programs a few bytes into UTEST, and into the code flash that the blank check covers.
        /// </summary>
        private static TestHost StartProgrammed(int jobBceProcess, bool codeFlash)
        {
            // The erase mode goes in through TestHost's change action, so it is in Parms before
            // the device and AlgoPpc are made.
            var host = new TestHost(parms => parms.JobBceProcess = jobBceProcess);
            host.Start();
            var fdCommand = new AlgoPpcFdCommand(host.Parms);
            // Four zero bytes differ from the blank state, so these words count as programmed; the
            // code flash word sits 0x100 bytes into the region.
            fdCommand.WriteFlash(host.Parms.SsdConfigurations[0], 0, 0, UtestAddress, 4, new byte[4]);
            if (codeFlash)
            {
                fdCommand.WriteFlash(host.Parms.SsdConfigurations[0], 0, 0, CodeFlashAddress + 0x100, 4, new byte[4]);
            }
            return host;
        }

        private static bool IsBlank(TestHost host, uint address)
        {
            return Array.TrueForAll(host.Device.ReadBytes(address, 4), b => b == PpcConst.FLASH_BLANKSTATE);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(3)]
        public void EraseModesOneAndThreeErase(int jobBceProcess)
        {
            // Both words end blank, so modes 1 and 3 erase UTEST as well as code flash.
            TestHost host = StartProgrammed(jobBceProcess, true);
            host.Algo.EraseOperation.Run();
            Assert.True(IsBlank(host, CodeFlashAddress + 0x100) && IsBlank(host, UtestAddress));
        }

        [Fact]
        public void EraseModeTwoOnlyChecks()
        {
            // With only UTEST programmed, the code flash blank check passes and mode 2 leaves
            // UTEST as it is; with code flash programmed too it throws DcfProcessFailed carrying
            // the driver's NOT_BLANK status instead of erasing.
            TestHost host = StartProgrammed(2, false);
            host.Algo.EraseOperation.Run();
            Assert.False(IsBlank(host, UtestAddress));

            host = StartProgrammed(2, true);
            var exception = Assert.Throws<ViperException>(() => host.Algo.EraseOperation.Run());
            Assert.Equal(ErrorCodes.DcfProcessFailed, exception.ErrorCode);
            Assert.Contains("C55_ERROR_NOT_BLANK", exception.Message);
        }

        [Fact]
        public void EraseModeFourErasesOnlyWhenNotBlank()
        {
            // Mode 4 blank-checks code flash first: when that passes nothing is erased and the
            // UTEST word stays, and when it fails both regions are erased.
            TestHost host = StartProgrammed(4, false);
            host.Algo.EraseOperation.Run();
            Assert.False(IsBlank(host, UtestAddress));

            host = StartProgrammed(4, true);
            host.Algo.EraseOperation.Run();
            Assert.True(IsBlank(host, CodeFlashAddress + 0x100) && IsBlank(host, UtestAddress));
        }

        [Fact]
        public void EraseRecoversAPartWithHsaSet()
        {
            TestHost host = StartProgrammed(0, false);
            // An HSA word of 1, a cleared checked register and EX10 driven high leave the part
            // unlike what Start produces; after a mode 0 erase, UTEST is blank and the pin, helper
            // and register are back where Start leaves them.
            host.Device.WriteWord(Spc58Const.SSCM_HSA_ADDRESS, 1);
            host.Device.WriteWord(Program.CheckedRegisterAddress, 0);
            host.Device.SetPin("EX10", true);
            host.Algo.EraseOperation.Run();

            Assert.True(IsBlank(host, UtestAddress));
            Assert.False(host.Device.GetPin("EX10"));
            Assert.False(host.Device.MbInReset);
            Assert.Equal(0x10Au, host.Device.ReadWord(Program.CheckedRegisterAddress));
        }

        #endregion

        #region Regions

        [Fact]
        public void CodeFlashIsProgrammedReadAndVerified()
        {
            var host = new TestHost();
            host.Start();
            // The data spans the whole code flash region; verify passes with the default Crc32
            // method and again after switching to Standard.
            byte[] data = TestHost.RandomData(Spc58Const.CODE_FLASH_SIZE, 2);
            host.Write("Code Flash", "Program", data);
            Assert.Equal(data, host.Device.ReadBytes(CodeFlashAddress, Spc58Const.CODE_FLASH_SIZE));
            Assert.Equal(data, host.Read("Code Flash"));
            host.Write("Code Flash", "Verify", data);
            host.Parms.VerifyMethod = PpcAlgoVerifyMethod.Standard;
            host.Write("Code Flash", "Verify", data);

            byte[] other = (byte[])data.Clone();
            // One flipped bit fails both methods differently: Standard throws
            // Api_VerifyMemoryFailed naming the compared range, Crc32 reports the driver's
            // C55_ERROR_VERIFY status.
            other[0x2345] ^= 1;
            var exception = Assert.Throws<ViperException>(() => host.Write("Code Flash", "Verify", other));
            Assert.Equal(ErrorCodes.Api_VerifyMemoryFailed, exception.ErrorCode);
            Assert.Contains("range 0xFC0000-0xFFFFFF", exception.Message);

            host.Parms.VerifyMethod = PpcAlgoVerifyMethod.Crc32;
            exception = Assert.Throws<ViperException>(() => host.Write("Code Flash", "Verify", other));
            Assert.Contains("C55_ERROR_VERIFY", exception.Message);
        }

        [Fact]
        public void UtestIsProgrammedOnlyWhereBlankThenReadAndVerified()
        {
            var host = new TestHost();
            host.Start();
            var fdCommand = new AlgoPpcFdCommand(host.Parms);
            // A word programmed 0x1000 bytes into UTEST makes the 0x1000-byte block starting there
            // non-blank, and the Program operation skips that block, so it keeps the blank state
            // apart from the four zero bytes.
            fdCommand.WriteFlash(host.Parms.SsdConfigurations[0], 0, 0, UtestAddress + 0x1000, 4, new byte[4]);

            byte[] data = TestHost.RandomData(Spc58Const.UTEST_SIZE, 3);
            host.Write("UTEST", "Program", data);
            byte[] expected = (byte[])data.Clone();
            Array.Fill(expected, PpcConst.FLASH_BLANKSTATE, 0x1000, 0x1000);
            Array.Fill(expected, (byte)0, 0x1000, 4);
            Assert.Equal(expected, host.Device.ReadBytes(UtestAddress, Spc58Const.UTEST_SIZE));
            Assert.Equal(expected, host.Read("UTEST"));
            host.Write("UTEST", "Verify", expected);

            // Verifying the original data fails with PPC_VERIFY_ERROR, a different code from the
            // code flash path, and the message names the skipped block.
            var exception = Assert.Throws<ViperException>(() => host.Write("UTEST", "Verify", data));
            Assert.Equal(ErrorCodes.PPC_VERIFY_ERROR, exception.ErrorCode);
            Assert.Contains("range: 00401000-00401FFF", exception.Message);
        }

        [Theory]
        [InlineData("Code Flash")]
        [InlineData("UTEST")]
        public void ARangeInSeveralSlicesIsProgrammedReadAndVerified(string regionName)
        {
            var host = new TestHost();
            host.Start();
            // Data covers the whole region and goes over in parts of two slices, so BeginWrite and
            // Read run several times within one range.
            byte[] data = TestHost.RandomData(host.Region(regionName).ByteLength, 4);
            host.WriteInParts(regionName, "Program", data, 2);
            Assert.Equal(data, host.Device.ReadBytes((uint)host.Region(regionName).MemoryMapOffset, (uint)data.Length));
            Assert.Equal(data, host.ReadInParts(regionName, 2));
            host.WriteInParts(regionName, "Verify", data, 2);
            host.Parms.VerifyMethod = PpcAlgoVerifyMethod.Standard;
            host.WriteInParts(regionName, "Verify", data, 2);
        }

        #endregion
    }
}
