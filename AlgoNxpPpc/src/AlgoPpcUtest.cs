/*
 * Defines a memory region whose three operations program, read back and verify UTEST memory
 * through the parameter object's JTAG design. Each operation is driven in the same way: BeginRange
 * records the region and computes the absolute start address, then every BeginWrite or Read call
 * walks the slice data in SliceSize chunks. After each chunk the address advances by the bytes
 * handled, so consecutive calls within a range continue where the last one stopped. A nonzero
 * status from the device layer is turned into a ViperException carrying the chunk or call address
 * range.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase.Driver;

using AlgoPhy;
using NLog;

namespace AlgoNxpPpc
{
    public class AlgoPpcUtest : MemoryRegionV4
    {
        /// <summary>
        /// The slice count handed to the base is regionSize / sliceSizeBytes using integer
        /// division. For example, a 0x4000-byte region with 0x400-byte slices gives 16 slices, and
        /// any remainder bytes are dropped. The same sliceSizeBytes becomes each operation's
        /// SliceSize, which keeps the per-chunk step equal to the region's slice size.
        /// </summary>
        public AlgoPpcUtest(string name, SsdConfig ssdConfigSelection, long memoryMapOffset, long regionSize, long sliceSizeBytes, byte blankState, IDictionary<string, string> regionFeature, IAlgoFpgaApi api, PpcParms parameters)
            : base(name, regionSize / sliceSizeBytes, sliceSizeBytes, 0, blankState, sliceSizeBytes, false, memoryMapOffset, regionFeature)
        {
            // Program utest
            Operations.Add(new AlgoPpcWriteUtest(api, parameters, sliceSizeBytes, ssdConfigSelection));
            // Read utest
            Operations.Add(new AlgoPpcReadUtest(api, parameters, sliceSizeBytes));
            // Verify utest
            Operations.Add(new AlgoPpcVerifyUtest(api, parameters, sliceSizeBytes));
        }
        
        #region AlgoPpcWriteUtest

        /// <summary>
        /// Programs UTEST one SliceSize chunk at a time. A chunk is written only if the device
        /// range first verifies as all 0xFF; otherwise it is logged and skipped. Writes go through
        /// an AlgoPpcFdCommand built from the parameters, using the SsdConfig supplied to the
        /// constructor.
        /// </summary>
        [Serializable]
        public class AlgoPpcWriteUtest : IConsumeDataV3
        {
            private PpcParms _parms;
            private IAlgoFpgaApi _fpgaApi;
            
            /// <summary>
            /// Absolute device address of the next chunk. It is set by BeginRange and advanced by
            /// BeginWrite, so BeginRange must run first; before that, _currentRegion is also null
            /// and BeginWrite would throw.
            /// </summary>
            private uint _startOffset;
            private IMemoryRegion _currentRegion;

            private readonly AlgoPpcFdCommand _fdCommand;

            protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

            public long SliceSize { get; set; }
            
            public SsdConfig SsdConfigSelection { get; set; }
            
            public AlgoPpcWriteUtest(IAlgoFpgaApi api, PpcParms parameters, long pageSize, SsdConfig ssdConfigSelection)
            {
                _parms = parameters;
                _fpgaApi = api;
                SliceSize = pageSize;
                SsdConfigSelection = ssdConfigSelection;

                _fdCommand = new AlgoPpcFdCommand(_parms);
            }

            #region IConsumeDataV3 Members

            public void BeginWrite(IMultiSlice slice)
            {
                uint result;
                // For example, 4 slices of 0x400 bytes gives len 0x1000, so the loop handles
                // offsets 0, 0x400, 0x800 and 0xC00.
                var len = (uint) (slice.NumberOfSlices*_currentRegion.SliceSizeBytes);
                PpcHelper.WriteDebugLine($"DUT {_parms.DutId}: Entering BeginWrite (Program UTEST): start addr {_startOffset:X}, length {len:X}");
                // The expected data for the blank check is one chunk filled with 0xFF.
                var verifyUtestData = new byte[SliceSize];
                for (var i = 0; i < SliceSize; i++)
                {
                    verifyUtestData[i] = 0xFF;
                }
                // This buffer is reused for every chunk, and Array.Copy overwrites it fully each
                // time. slice.Data must hold at least len bytes or the copy throws.
                var data = new byte[SliceSize];
                for (long loop = 0;loop < len; loop += SliceSize)
                {
                    // Verify first to check if target address range is blank, skip programming if not
                    result = _parms.AlgoJtagDesignPpcOnce.VerifyMemoryNoDma((uint) (_startOffset + loop), (uint) SliceSize, verifyUtestData);

                    // A status of 0 from the all-0xFF verify is taken as a blank chunk.
                    if (result == 0)
                    {
                        Array.Copy(slice.Data, loop, data, 0, SliceSize);

                        // The address here is the absolute _startOffset, the one Read uses.
                        result = _fdCommand.WriteFlash(SsdConfigSelection, PpcConst.SELECT_ALL_SECTORS, 0x0, (uint)(_startOffset + loop), (uint)SliceSize, data);

                        // Any nonzero write status aborts the whole call before _startOffset
                        // advances. For example, address 0x400C00 with SliceSize 0x400 is reported
                        // as 00400C00-00400FFF. Enum.GetName yields null for a status with no
                        // PpcStatusCode name, so the name is left blank in the message.
                        if (result != 0)
                        {
                            throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.PPC_PROGRAM_ERROR,
                                $"DUT {_parms.DutId}: Program UTEST failed with error {Enum.GetName(typeof (PpcStatusCode), result)} " +
                                $"(0x{result:X}) in address range: {_startOffset+loop:X8}-{_startOffset+loop+SliceSize-1:X8}. ");
                        }
                    }
                    else
                    {
                        // A non-blank chunk raises no error and its content is left as it is; only
                        // the later Verify compares it with the expected data.
                        Logger.Info($"DUT {_parms.DutId}: Target UTEST address range {_startOffset+loop:X8}-{_startOffset+loop+SliceSize-1:X8} not blank, skip programming...");
                    }
                }
                PpcHelper.WriteDebugLine($"DUT {_parms.DutId}: Leaving BeginWrite (Program UTEST): start addr {_startOffset:X}, length {len:X}");
                // The next slice of the range follows this one.
                _startOffset += len;
            }

            public void EndWrite(IMultiSlice slice)
            {
            }

            #endregion

            #region ISliceOperation Members

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                // Both parts are cast to uint, so addresses are 32-bit. For example, index 2 with
                // 0x800-byte slices and a map offset of 0x400000 gives 0x1000 + 0x400000 =
                // 0x401000.
                _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes) + (uint)region.MemoryMapOffset;
            }

            public void EndRange(int[] rangeCrc)
            {
            }

            public void EndRange()
            {
            }
            #endregion

            #region IOperation Members

            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public bool Optional { get { return false; } }

            private bool _enabled = true;

            public bool Enabled { get { return _enabled; } set { _enabled = value; } }

            public string Name { get { return "Program"; } }

            public bool ModifiesDevice { get { return true; } }

            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            #endregion

            #region IConsumeData Members

            public string Get(string msg)
            {
                return null;
            }

            public string Put(string cmd)
            {
                return null;
            }

            #endregion
        }
        #endregion

        #region AlgoPpcVerifyUtest

        /// <summary>
        /// Compares each SliceSize chunk of the expected slice data with device memory using
        /// VerifyMemoryNoDma. It throws PPC_VERIFY_ERROR at the first chunk whose status is
        /// nonzero.
        /// </summary>
        [Serializable]
        public class AlgoPpcVerifyUtest : IConsumeDataV3
        {
            
            private PpcParms _parms;
            private IAlgoFpgaApi _fpgaApi;

            private IMemoryRegion _currentRegion;
            private uint _startOffset;

            protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

            public long SliceSize { get; set; }
            
            public AlgoPpcVerifyUtest(IAlgoFpgaApi api, PpcParms parameters, long pageSize)
            {
                _parms = parameters;
                _fpgaApi = api;
                SliceSize = pageSize;
            }

            #region IConsumeDataV3 Members

            public void BeginWrite(IMultiSlice slice)
            {
                
                var len = (uint) (slice.NumberOfSlices*_currentRegion.SliceSizeBytes);
                PpcHelper.WriteDebugLine($"DUT {_parms.DutId}: Entering BeginWrite (Verify UTEST): start addr {_startOffset:X}, length {len:X}");
                var data = new byte[SliceSize];
                for (long loop = 0; loop < len; loop += SliceSize)
                {
                    // This copy reads from offset loop in slice.Data, so the slice must carry at
                    // least len bytes.
                    Array.Copy(slice.Data, loop, data, 0, SliceSize);
                            
                    // Uses the absolute address, the same one Program uses.
                    var result = _parms.AlgoJtagDesignPpcOnce.VerifyMemoryNoDma((uint) (_startOffset + loop), (uint) SliceSize, data);
                   
                    // On failure, later chunks are not checked and _startOffset is not advanced.
                    if (result != 0)
                    {
                        throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.PPC_VERIFY_ERROR,
                            $"DUT{_parms.DutId}: Verify UTEST failed with error {Enum.GetName(typeof (PpcStatusCode), result)} " +
                            $"(0x{result:X}) in address range: {_startOffset+loop:X8}-{_startOffset+loop+SliceSize-1:X8}. ");
                    }
                }
                PpcHelper.WriteDebugLine($"DUT {_parms.DutId}: Leaving BeginWrite (Verify UTEST): addr {_startOffset:X}, length {len:X}");
                // The next slice of the range follows this one.
                _startOffset += len;
            }

            public void EndWrite(IMultiSlice slice)
            {
            }

            #endregion

            #region ISliceOperation Members

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                // This uses the same formula as Program, so both operations address identical
                // bytes for the same slice index.
                _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes) + (uint)region.MemoryMapOffset;
            }

            public void EndRange(int[] rangeCrc)
            {
            }

            public void EndRange()
            {
            }
            #endregion

            #region IOperation Members

            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public bool Optional { get { return false; } }

            private bool _enabled = true;

            public bool Enabled { get { return _enabled; } set { _enabled = value; } }

            public string Name { get { return "Verify"; } }

            public bool ModifiesDevice { get { return false; } }

            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            #endregion

            #region IConsumeData Members

            public string Get(string msg)
            {
                return null;
            }

            public string Put(string cmd)
            {
                return null;
            }

            #endregion
        }
        #endregion

        #region AlgoPpcReadUtest

        /// <summary>
        /// Fills each requested slice from device memory one SliceSize chunk at a time using
        /// ReadMemoryNoDma. It stops with PPC_READ_ERROR on the first nonzero status.
        /// </summary>
        [Serializable]
        public class AlgoPpcReadUtest : IProduceDataV3
        {
            private PpcParms _parms;
            private IAlgoFpgaApi _fpgaApi;

            private uint _startOffset;
            /// <summary>
            /// _startOffset holds the region-relative offset and is only used inside BeginRange.
            /// _readStartAddress is the absolute address that Read uses and advances.
            /// </summary>
            private uint _readStartAddress;
            private IMemoryRegion _currentRegion;

            protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
            
            public long SliceSize { get; set; }

            public void EndRange()
            {
            }
            public AlgoPpcReadUtest(IAlgoFpgaApi api, PpcParms parameters, long pageSize)
            {
                _parms = parameters;
                _fpgaApi = api;
                
                SliceSize = pageSize;
            }

            #region IProduceDataV3 Members

            public void Read(IMultiSlice dataSlice)
            {
                uint result;
                var len = (uint) (dataSlice.NumberOfSlices*_currentRegion.SliceSizeBytes);
                PpcHelper.WriteDebugLine($"DUT {_parms.DutId}: Entering Read: addr {_readStartAddress:X}, length {len:X}");
                var data = new byte[SliceSize];
                for (long loop = 0; loop < len; loop += SliceSize)
                {
                    // The buffer is reused for every chunk, and its contents are copied out only
                    // after the status check passes.
                    result =_parms.AlgoJtagDesignPpcOnce.ReadMemoryNoDma((uint) (_readStartAddress + loop), (uint) SliceSize, data);
                    
                    if (result != 0)
                    {
                        // Unlike Program and Verify, the message reports the whole call's range
                        // from _readStartAddress to _readStartAddress + len - 1, not just the
                        // failing chunk.
                        throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.PPC_READ_ERROR,
                            $"DUT {_parms.DutId}: Failed reading UTEST with error {Enum.GetName(typeof (PpcStatusCode), result)} " +
                            $"(0x{result:X}) in address range 0x{_readStartAddress:X}-0x{_readStartAddress + len - 1:X}.");
                    }

                    // Chunk data lands at offset loop in dataSlice.Data, which must therefore be
                    // at least len bytes long.
                    Array.Copy(data, 0, dataSlice.Data, loop, SliceSize);
                }
                PpcHelper.WriteDebugLine($"DUT {_parms.DutId}: Leaving Read: addr {_readStartAddress:X}, length {len:X}");
                // The next slice of the range follows this one.
                _readStartAddress += len;
            }

            #endregion

            #region ISliceOperation Members

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
                // Read adds MemoryMapOffset to the relative offset, as Program and Verify do.
                // Example: offset 0xC00 with a map offset of 0x400000 reads from 0x400C00.
                _readStartAddress = _startOffset + (uint)_currentRegion.MemoryMapOffset;
            }

            public void EndRange(int[] rangeCrc)
            {
            }
            #endregion

            #region IOperation Members

            public bool Optional { get { return false; } }

            private bool _enabled = true;

            public bool Enabled { get { return _enabled; } set { _enabled = value; } }

            public string Name { get { return "Read"; } }

            public bool ModifiesDevice { get { return false; } }

            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

            #endregion

            #region IProduceData Members

            public string Get(string msg)
            {
                return null;
            }

            public string Put(string cmd)
            {
                return null;
            }

            #endregion
        }
        #endregion
    }
}
