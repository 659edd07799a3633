/*
 * Defines a flash memory region whose program, read and verify operations drive a PowerPC target
 * through the JTAG design object held in the shared PpcParms. The constructor divides the region
 * into slices and registers one operation of each kind, all sharing the same parameters. Every
 * operation needs BeginRange before any slice call, because BeginRange sets the current region and
 * the absolute 32-bit start address. Each later slice call moves that address on by the slice
 * length, so consecutive slices land back to back. Program and verify start a DMA in BeginWrite,
 * then wait for it in EndWrite and throw on a non-zero status; read transfers and checks its
 * status in one call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Threading;
using AlgoFoundation;
using AlgoPhy;
using NLog;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using Timer = System.Threading.Timer;

namespace AlgoNxpPpc
{
    public class AlgoPpcFlash : MemoryRegionV4
    {
        /// <summary>
        /// The slice count is an integer division, so a 0x10000-byte region with 0x1000-byte slices
        /// gives 16 slices, and any remainder smaller than one slice is not covered.
        /// </summary>
        public AlgoPpcFlash(string name, SsdConfig ssdConfigSelection, long memoryMapOffset, long regionSize, long sliceSizeBytes,
                byte blankState, IDictionary<string, string> regionFeature, IAlgoFpgaApi api, PpcParms parameters)
            : base(name, regionSize / sliceSizeBytes, sliceSizeBytes, 0, blankState, sliceSizeBytes, false, memoryMapOffset, regionFeature)
        {
            // Only the program operation receives the SSD configuration, which it copies into the
            // flash driver's parameter block in BeginRange.
            Operations.Add(new AlgoPpcWriteFlash(api, parameters, sliceSizeBytes, ssdConfigSelection));

            Operations.Add(new AlgoPpcReadFlash(api, parameters, sliceSizeBytes));

            Operations.Add(new AlgoPpcVerifyFlash(api, parameters, sliceSizeBytes));
        }

        /// <summary>
        /// Programs a range by loading the flash driver's parameter block once per range, then
        /// running one DMA program transfer per multi-slice.
        /// </summary>
        [Serializable]
        public class AlgoPpcWriteFlash : IConsumeDataV3
        {
            protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

            private PpcParms _parms;
            private IAlgoFpgaApi _fpgaApi;
            /// <summary>
            /// Absolute target address of the next slice; set in BeginRange and advanced in
            /// EndWrite.
            /// </summary>
            private uint _startOffset;
            /// <summary>
            /// Allocated once with FdConst.ParamBufferSize bytes and rewritten in place by every
            /// BeginRange.
            /// </summary>
            private byte[] _inputPrmBuffer;
            /// <summary>
            /// Stays null until BeginRange, so BeginWrite or EndWrite called before it throws
            /// NullReferenceException.
            /// </summary>
            private IMemoryRegion _currentRegion;

            public long SliceSize { get; set; }
            public SsdConfig SsdConfigSelection { get; set; }

            /// <summary>
            /// pageSize only sets SliceSize; the transfer lengths come from the current region's
            /// SliceSizeBytes instead.
            /// </summary>
            public AlgoPpcWriteFlash(IAlgoFpgaApi api, PpcParms parameters, long pageSize, SsdConfig ssdConfigSelection)
            {
                _parms = parameters;
                _fpgaApi = api;
                SliceSize = pageSize;
                SsdConfigSelection = ssdConfigSelection;
                _inputPrmBuffer = new byte[FdConst.ParamBufferSize];
            }

            /// <summary>
            /// Starts the program DMA with the flash driver's entry point, stack pointer, timeout,
            /// data buffer and parameter address; the completion status is collected by MbWaitDma
            /// in EndWrite, so each BeginWrite must be paired with an EndWrite.
            /// </summary>
            public void BeginWrite(IMultiSlice slice)
            {
                // Byte length of the multi-slice, e.g. 4 slices of 0x1000 bytes give 0x4000.
                uint length = (uint)(slice.NumberOfSlices * _currentRegion.SliceSizeBytes);

                PpcHelper.WriteDebugLine(
                    $"DUT {_parms.DutId}: Entering BeginWrite (Program): start addr {_startOffset:X}, length {length:X}");

                // The driver reads its settings from InputParamStartAddress, which only BeginRange
                // fills, so this call depends on BeginRange having run for the range.
                _parms.AlgoJtagDesignPpcOnce.StartWriteFlashDma(_startOffset, length,
                    _parms.FlashDriver.StartAddress, _parms.FlashDriver.StackPointerAddress,
                    _parms.ProgramTimeout, _parms.FlashDriver.DataBufferAddress,
                    _parms.FlashDriver.DataBufferLength, _parms.FlashDriver.InputParamStartAddress);
                
                PpcHelper.WriteDebugLine(
                    $"DUT {_parms.DutId}: Leaving BeginWrite (Program): start addr {_startOffset:X}, length {length:X}");
            }

            /// <summary>
            /// Recomputes the length from the slice rather than storing it, and advances the
            /// address only after a successful status, so a failed slice leaves _startOffset at
            /// that slice.
            /// </summary>
            public void EndWrite(IMultiSlice slice)
            {
                var length = (uint)(slice.NumberOfSlices * _currentRegion.SliceSizeBytes);

                PpcHelper.WriteDebugLine(
                    $"DUT {_parms.DutId}: Entering EndWrite (Program) addr {_startOffset:X}, length {length:X}");

                // Waits for the DMA started in BeginWrite; a non-zero status is reported with its
                // PpcStatusCode name, which Enum.GetName gives as null for an unlisted value,
                // leaving only the hex code in the message.
                uint status = _parms.AlgoJtagDesignPpcOnce.MbWaitDma();

                if (status != 0)
                    throw new ViperException(ErrorCodes.Api_WriteMemoryFailed,
                        $"DUT {_parms.DutId}: Program Flash failed with error {Enum.GetName(typeof(PpcStatusCode), status)} (0x{status:X}) in address range 0x{_startOffset:X}-0x{_startOffset + length - 1:X}.");

                PpcHelper.WriteDebugLine(
                    $"DUT {_parms.DutId}: Leaving EndWrite (Program) addr {_startOffset:X}, length {length:X}");

                // The next slice of the range follows this one.
                _startOffset += length;
            }

            /// <summary>
            /// Sets the region and start address, then fills the parameter block and writes it to
            /// target RAM before any slice is programmed.
            /// </summary>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;

                // The target address is the slice offset plus the region's memory map offset,
                // truncated to 32 bits; for example slice index 3 with 0x1000-byte slices in a
                // region at 0xFC0000 gives 0xFC3000.
                _startOffset = (uint)(startSliceIndex*region.SliceSizeBytes) + (uint)region.MemoryMapOffset;

                // load parameter buffer
                PpcHelper.ByteArrayFromUintBigEndian(SsdConfigSelection.FlashRegisterBase, ref _inputPrmBuffer, FdConst.FlashRegBaseOffset);
                // Each value is stored most significant byte first at its FdConst offset in the
                // block.
                PpcHelper.ByteArrayFromUintBigEndian(SsdConfigSelection.MainArrayBase, ref _inputPrmBuffer, FdConst.MainArrayBaseOffset);
                PpcHelper.ByteArrayFromUintBigEndian(SsdConfigSelection.ConfigArrayBase, ref _inputPrmBuffer, FdConst.ConfigArrayBaseOffset);
                PpcHelper.ByteArrayFromUintBigEndian(SsdConfigSelection.PageSize, ref _inputPrmBuffer, FdConst.PageSizeOffset);
                // The program mode and the all-sectors block type are written at offsets 16 and 32;
                // bytes 20 to 31 and 36 to 39 are left as allocated, so they stay zero unless a
                // later change writes there.
                PpcHelper.ByteArrayFromUintBigEndian(FdConst.ProgramMode, ref _inputPrmBuffer, FdConst.CommandWordOffset);
                PpcHelper.ByteArrayFromUintBigEndian(PpcConst.SELECT_ALL_SECTORS, ref _inputPrmBuffer, FdConst.BlockTypeOffset);
                // The same DataBufferAddress given to StartWriteFlashDma is recorded in the
                // parameter block.
                PpcHelper.ByteArrayFromUintBigEndian(_parms.FlashDriver.DataBufferAddress, ref _inputPrmBuffer, FdConst.RamBufferAddressOffset);

                // The block is loaded without DMA; a failure throws after _currentRegion and
                // _startOffset have already been updated.
                uint status = _parms.AlgoJtagDesignPpcOnce.LoadMemoryNoDma(_parms.FlashDriver.InputParamStartAddress, (uint)_inputPrmBuffer.Length, _inputPrmBuffer);

                if (status != 0)
                    throw new ViperException(ErrorCodes.Api_LoadMemoryFailed, $"DUT {_parms.DutId}: Loading of Parameter buffer failed. Error code {Enum.GetName(typeof(PpcStatusCode), status)} (0x{status:X}).");
            }


            /// <summary>
            /// Programming needs no end-of-range step, since every EndWrite has already waited for
            /// its transfer; the CRC values are not used.
            /// </summary>
            public void EndRange(int[] rangeCrc)
            {
            }

            public void EndRange()
            {
            }

            /// <summary>
            /// Always returns false and adds nothing to errors.
            /// </summary>
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public bool Optional
            {
                get { return false; }
            }

            /// <summary>
            /// Operations start enabled; the flag is read and written through Enabled and not
            /// checked by the transfer methods here.
            /// </summary>
            private bool _enabled = true;

            public bool Enabled
            {
                get { return _enabled; }
                set { _enabled = value; }
            }

            public string Name
            {
                get { return "Program"; }
            }

            /// <summary>
            /// Program is the only one of the three operations that reports true here.
            /// </summary>
            public bool ModifiesDevice
            {
                get { return true; }
            }

            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <summary>
            /// Get and Put return null for any input.
            /// </summary>
            public string Get(string msg)
            {
                return null;
            }

            public string Put(string cmd)
            {
                return null;
            }
        }

        /// <summary>
        /// Verifies a range; in the standard method each slice is compared by DMA, in the CRC32
        /// method only dummy DMA transfers run and the range is then checked against the CRC in
        /// EndRange.
        /// </summary>
        [Serializable]
        public class AlgoPpcVerifyFlash : IConsumeDataV3
        {
            /// <summary>
            /// Logger is declared but not used by the methods shown.
            /// </summary>
            protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

            private PpcParms _parms;
            private IAlgoFpgaApi _fpgaApi;
            private IMemoryRegion _currentRegion;
            private uint _startOffset;
            /// <summary>
            /// Start of the range, kept so EndRange can compute the range length as _startOffset
            /// minus this; e.g. 0xFC0000 to 0xFC4000 gives 0x4000.
            /// </summary>
            private uint _rangeStartOffset;
            
            private uint _inputDataLen;
            
            /// <summary>
            /// Built from the same parameters; used only for the CRC check in EndRange.
            /// </summary>
            private readonly AlgoPpcFdCommand _fdCommand;

            public long SliceSize { get; set; }


            public AlgoPpcVerifyFlash(IAlgoFpgaApi api, PpcParms parameters, long pageSize)
            {
                _parms = parameters;
                _fpgaApi = api;
                SliceSize = pageSize;
                _fdCommand = new AlgoPpcFdCommand(_parms);
            }

            /// <summary>
            /// Under any method other than Standard, only a dummy DMA of the same length runs and
            /// no flash address is passed.
            /// </summary>
            public void BeginWrite(IMultiSlice slice)
            {
                // The length is kept in a field because EndWrite reuses it; EndRange checks the
                // whole range, from its start to the end of the last slice.
                _inputDataLen = (uint)(slice.NumberOfSlices * _currentRegion.SliceSizeBytes);

                PpcHelper.WriteDebugLine(
                    $"DUT {_parms.DutId}: Entering BeginWrite ({Enum.GetName(typeof(PpcAlgoVerifyMethod), _parms.VerifyMethod)} Verify): addr {_startOffset:X}, length {_inputDataLen:X}");

                if (_parms.VerifyMethod == PpcAlgoVerifyMethod.Standard)
                {
                    _parms.AlgoJtagDesignPpcOnce.StartVerifyFlashDma(_startOffset, _inputDataLen);
                }
                else // dummy operations for DMA test
                {
                    _parms.AlgoJtagDesignPpcOnce.StartDummyDmaOperation(_inputDataLen);
                }

                PpcHelper.WriteDebugLine(
                    $"DUT {_parms.DutId}: Leaving BeginWrite (Verify): addr {_startOffset:X}, length {_inputDataLen:X}");
            }

            /// <summary>
            /// Waits for whichever DMA BeginWrite started; a non-zero status throws before the
            /// address advances.
            /// </summary>
            public void EndWrite(IMultiSlice slice)
            {

                PpcHelper.WriteDebugLine(
                    $"DUT {_parms.DutId}: Entering EndWrite (Verify): addr {_startOffset:X}, length {_inputDataLen:X}");

                uint status = _parms.AlgoJtagDesignPpcOnce.MbWaitDma();

                if (status != 0)
                    throw new ViperException(ErrorCodes.Api_VerifyMemoryFailed,
                        $"DUT{_parms.DutId}: Verify Flash failed with error {Enum.GetName(typeof(PpcStatusCode), status)} (0x{status:X}) in address range 0x{_startOffset:X}-0x{_startOffset + _inputDataLen - 1:X}.");
                
                PpcHelper.WriteDebugLine(
                    $"DUT {_parms.DutId}: Leaving EndWrite (Verify): addr {_startOffset:X}, length {_inputDataLen:X}");

                // The next slice of the range follows this one.
                _startOffset += _inputDataLen;
            }

            /// <summary>
            /// Unlike program, verify loads no parameter block, so a range only records its start
            /// address.
            /// </summary>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;

                _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes) + (uint)region.MemoryMapOffset;
                _rangeStartOffset = _startOffset;
            }

            /// <summary>
            /// Only rangeCrc[0] is used, cast from int to uint bit for bit, so -1 becomes
            /// 0xFFFFFFFF; under CRC32 a null or empty array throws.
            /// </summary>
            public void EndRange(int[] rangeCrc)
            {
                // The CRC check belongs to the CRC32 method; the standard method compared by DMA
                // in BeginWrite.
                if (_parms.VerifyMethod == PpcAlgoVerifyMethod.Crc32)
                {
                    // Checks the whole range at once; a non-zero result is named from SsdErrorCode
                    // rather than PpcStatusCode.
                    uint ssdStatus = _fdCommand.CrcVerify(_rangeStartOffset, _startOffset - _rangeStartOffset, (uint) rangeCrc[0]);

                    if (ssdStatus != 0)
                        throw new ViperException(ErrorCodes.Api_VerifyMemoryFailed,
                            $"DUT {_parms.DutId}: Operation error. Error code {Enum.GetName(typeof(SsdErrorCode), ssdStatus)} (0x{ssdStatus:X}).");
                }
            }

            /// <summary>
            /// The parameterless overload does nothing for either method.
            /// </summary>
            public void EndRange()
            {
            }

            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public bool Optional
            {
                get { return false; }
            }

            private bool _enabled = true;

            public bool Enabled
            {
                get { return _enabled; }
                set { _enabled = value; }
            }

            public string Name
            {
                get { return "Verify"; }
            }

            /// <summary>
            /// Verify reports that it does not change the device, even though the standard method
            /// runs a DMA on it.
            /// </summary>
            public bool ModifiesDevice
            {
                get { return false; }
            }

            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public string Get(string msg)
            {
                return null;
            }

            public string Put(string cmd)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a range slice by slice straight into each multi-slice's data buffer, checking the
        /// status of each read as it returns.
        /// </summary>
        [Serializable]
        public class AlgoPpcReadFlash : IProduceDataV3
        {
            protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

            private PpcParms _parms;
            private IAlgoFpgaApi _fpgaApi;
            /// <summary>
            /// Relative offset within the region; unlike program and verify, the region's memory
            /// map offset is kept apart in _readStartAddress.
            /// </summary>
            private uint _startOffset;
            /// <summary>
            /// Absolute address of the next slice to read, advanced by each successful Read.
            /// </summary>
            private uint _readStartAddress;
            private IMemoryRegion _currentRegion;

            public long SliceSize { get; set; }
            

            /// <summary>
            /// Reading has no end-of-range step in either overload.
            /// </summary>
            public void EndRange()
            {
            }

            public AlgoPpcReadFlash(IAlgoFpgaApi api, PpcParms parameters, long pageSize)
            {
                _parms = parameters;
                _fpgaApi = api;
                SliceSize = pageSize;
            }

            /// <summary>
            /// Synchronous, unlike program and verify: a single ReadFlashDma call both transfers
            /// and returns the status, so there is no begin/end pairing.
            /// </summary>
            public void Read(IMultiSlice dataSlice)
            {
                uint status;
                var length = (uint)(dataSlice.NumberOfSlices * _currentRegion.SliceSizeBytes);

                PpcHelper.WriteDebugLine(
                    $"DUT {_parms.DutId}: Entering Read: addr {_readStartAddress:X}, length {length:X}");

                // The data lands in the slice's own Data buffer; on a non-zero status the
                // exception is thrown and the address does not advance.
                status = _parms.AlgoJtagDesignPpcOnce.ReadFlashDma(_readStartAddress, length, dataSlice.Data); 
                
                if (status != 0)
                    throw new ViperException(ErrorCodes.Api_ReadMemoryFailed,
                        $"DUT {_parms.DutId}: Failed reading Flash with error {Enum.GetName(typeof(PpcStatusCode), status)} " +
                        $"(0x{status:X}) in address range 0x{_readStartAddress:X}-0x{_readStartAddress + length - 1:X}.");

                PpcHelper.WriteDebugLine(
                    $"DUT {_parms.DutId}: Leaving Read: addr {_readStartAddress:X}, length {length:X}");

                // The next slice of the range follows this one.
                _readStartAddress += length;
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;

                // Truncated to 32 bits like the absolute addresses, e.g. slice index 3 with
                // 0x1000-byte slices gives 0x3000.
                _startOffset = (uint) (startSliceIndex*region.SliceSizeBytes);

                // Like program and verify, reading uses an absolute address: the region's memory
                // map offset is added to the relative offset, truncated to 32 bits, so an offset
                // of 0x00800000 plus 0x3000 gives 0x00803000.
                _readStartAddress = _startOffset + (uint)_currentRegion.MemoryMapOffset;
            }


            /// <summary>
            /// Any CRC values passed in are ignored when reading.
            /// </summary>
            public void EndRange(int[] rangeCrc)
            {
            }

            public bool Optional
            {
                get { return false; }
            }

            private bool _enabled = true;

            public bool Enabled
            {
                get { return _enabled; }
                set { _enabled = value; }
            }

            public string Name
            {
                get { return "Read"; }
            }

            public bool ModifiesDevice
            {
                get { return false; }
            }

            /// <summary>
            /// Always returns false without adding to errors, as Test does.
            /// </summary>
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public string Get(string msg)
            {
                return null;
            }

            public string Put(string cmd)
            {
                return null;
            }
        }
    }
}
