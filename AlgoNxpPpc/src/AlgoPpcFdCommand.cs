using AlgoJtagDesignNxpPpcOnce;

namespace AlgoNxpPpc
{
    /// <summary>
    /// Flash driver commands: each loads the driver's parameter buffer, runs the driver and returns
    /// the status of its result block, 0 when done.
    /// </summary>
    public class AlgoPpcFdCommand
    {
        private PpcParms _parms;

        public AlgoPpcFdCommand(PpcParms parms)
        {
            _parms = parms;
        }

        /// <summary>
        /// All sectors are selected through the block type argument, while start, length and
        /// checksum are 0.
        /// </summary>
        public uint EraseAllSectors(SsdConfig ssdConfig, uint timeout)
        {
            return RunFlashDriver(ssdConfig, FdConst.EraseMode, 0, 0, 0, PpcConst.SELECT_ALL_SECTORS, 0, timeout);
        }

        public uint BlankCheck(uint startAddress, uint length)
        {
            // Blank check and CRC verify pass an SsdConfig of zeros, so those four fields reach
            // the driver as 0.
            return RunFlashDriver(new SsdConfig(0, 0, 0, 0), FdConst.BlankCheckMode, startAddress, length, 0, 0, 0,
                AlgoJtagDesignPpcOnce.TIMEOUT_10_SEC);
        }

        public uint WriteFlash(SsdConfig ssdConfig, uint blockType, uint selectedBlock, uint startAddress, uint length, byte[] data)
        {
            // The data goes into the driver's RAM buffer first. If that load fails, its helper
            // status is returned and the driver is not run.
            uint status = _parms.AlgoJtagDesignPpcOnce.LoadMemoryNoDma(_parms.FlashDriver.DataBufferAddress, length, data);
            if (status != 0)
            {
                return status;
            }
            return RunFlashDriver(ssdConfig, FdConst.ProgramMode, startAddress, length, 0, blockType, selectedBlock, _parms.ProgramTimeout);
        }

        public uint CrcVerify(uint startAddress, uint length, uint crc)
        {
            return RunFlashDriver(new SsdConfig(0, 0, 0, 0), FdConst.VerifyMode, startAddress, length, crc, 0, 0,
                AlgoJtagDesignPpcOnce.TIMEOUT_10_SEC);
        }

        private uint RunFlashDriver(SsdConfig ssdConfig, uint commandWord, uint startAddress, uint length, uint checksum,
            uint blockType, uint selectedBlock, uint timeout)
        {
            FlashDriver flashDriver = _parms.FlashDriver;
            // The buffer starts zeroed, so any field not written below reaches the driver as 0.
            // Every field is stored big-endian.
            var prmBuffer = new byte[FdConst.ParamBufferSize];
            PpcHelper.ByteArrayFromUintBigEndian(ssdConfig.FlashRegisterBase, ref prmBuffer, FdConst.FlashRegBaseOffset);
            PpcHelper.ByteArrayFromUintBigEndian(ssdConfig.MainArrayBase, ref prmBuffer, FdConst.MainArrayBaseOffset);
            PpcHelper.ByteArrayFromUintBigEndian(ssdConfig.ConfigArrayBase, ref prmBuffer, FdConst.ConfigArrayBaseOffset);
            PpcHelper.ByteArrayFromUintBigEndian(ssdConfig.PageSize, ref prmBuffer, FdConst.PageSizeOffset);
            PpcHelper.ByteArrayFromUintBigEndian(commandWord, ref prmBuffer, FdConst.CommandWordOffset);
            PpcHelper.ByteArrayFromUintBigEndian(startAddress, ref prmBuffer, FdConst.StartAddressOffset);
            PpcHelper.ByteArrayFromUintBigEndian(length, ref prmBuffer, FdConst.AreaLengthOffset);
            PpcHelper.ByteArrayFromUintBigEndian(checksum, ref prmBuffer, FdConst.VerifyChecksumOffset);
            PpcHelper.ByteArrayFromUintBigEndian(blockType, ref prmBuffer, FdConst.BlockTypeOffset);
            PpcHelper.ByteArrayFromUintBigEndian(selectedBlock, ref prmBuffer, FdConst.SelectedBlockOffset);
            PpcHelper.ByteArrayFromUintBigEndian(flashDriver.DataBufferAddress, ref prmBuffer, FdConst.RamBufferAddressOffset);

            // The parameters are loaded before the driver runs. If either step fails, that step's
            // helper status is returned.
            uint status = _parms.AlgoJtagDesignPpcOnce.LoadMemoryNoDma(flashDriver.InputParamStartAddress, (uint)prmBuffer.Length, prmBuffer);
            if (status == 0)
            {
                status = _parms.AlgoJtagDesignPpcOnce.ExecuteFlashDriver(flashDriver.StartAddress, flashDriver.StackPointerAddress, timeout);
            }
            if (status != 0)
            {
                return status;
            }

            // The driver writes its result block right after the parameter buffer.
            var result = new byte[FdConst.VersionOffset + 4];
            status = _parms.AlgoJtagDesignPpcOnce.ReadMemoryNoDma(flashDriver.InputParamStartAddress + FdConst.ParamBufferSize, (uint)result.Length, result);
            if (status != 0)
            {
                return status;
            }
            // The driver's own status comes back through the same uint as helper statuses, so a
            // caller cannot tell which side reported a non-zero value.
            return PpcHelper.UintFromByteArrayBigEndian(result, FdConst.StatusOffset);
        }
    }
}
