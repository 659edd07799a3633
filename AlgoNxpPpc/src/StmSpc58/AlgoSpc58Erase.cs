/*
 * Runs the erase step on an SPC58 device through the AlgoJtagDesignPpcOnce object held in the
 * shared PpcParms. Run first reads the SSCM status registers and logs them on one line. On parts
 * other than SPC582B, a nonzero HSA value triggers a full erase of every SSD configuration, then
 * the power-down op, the power-up op and the enabled pre-region ops. Run then branches on
 * JobBceProcess to erase, blank-check, do both, or blank-check and erase only on demand. It throws
 * a ViperException at the first nonzero status. The remaining interface members return only false
 * or null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoNxpPpc.StmSpc58;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverBase;
using DataIO.Viper.DriverInterface.Driver;
using NLog;

#pragma warning disable 649

namespace AlgoNxpPpc.StmSpc58
{
    /// <summary>
    /// Driver wrapper for SPC58 Erase algo.
    /// </summary>
    [Serializable]
    public class AlgoSpc58Erase : IRun, IOperation
    {
        #region "Attributes"

        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared settings. Run reads Midr1, DutId and JobBceProcess on every call, and
        /// SsdConfigurations whenever it erases.
        /// </summary>
        private PpcParms _parms;
        private bool _enabled = true;
        private IAlgoFpgaApi _fpgaApi;
        /// <summary>
        /// Built from the same parameters in the constructor, so it sees the same device settings
        /// as this step.
        /// </summary>
        private readonly AlgoPpcFdCommand _fdCommand;
        /// <summary>
        /// Regions tested in modes 2, 3 and 4. The offset and length of each region are cast to
        /// uint before the check.
        /// </summary>
        private IList<IMemoryRegion> _memoryRegionsForBlankCheck;
        /// <summary>
        /// The two power ops and the pre-region ops are used only on the nonzero-HSA path, in the
        /// order down, up, then pre-region.
        /// </summary>
        private IRun _powerUpOp;
        private IRun _powerDownOp;
        private IList<IRun> _preRegionOps;
        #endregion

        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public bool Optional { get { return true; } }

        #region "IRun Members"

        public string Name { get { return "Erase"; } }

        public bool ModifiesDevice { get { return true; } }

        public bool RunSerial { get { return false; } }

        #endregion

        #region "Construction"

       
        /// <summary>
        /// Stores every argument as given with no null checks, so a null reference fails only when
        /// Run reaches its use.
        /// </summary>
        public AlgoSpc58Erase(IAlgoFpgaApi api, PpcParms parameters, IList<IMemoryRegion> memoryRegionsForBlankCheck, IRun powerUpOp, IRun powerDownOp, IList<IRun> preRegionOps)
        {
            _fpgaApi = api;
            _parms = parameters;
            _fdCommand = new AlgoPpcFdCommand(_parms);
            _memoryRegionsForBlankCheck = memoryRegionsForBlankCheck;
            _powerUpOp = powerUpOp;
            _powerDownOp = powerDownOp;
            _preRegionOps = preRegionOps;
        }

        #endregion

        #region "IRun Implementation"

        public void Run()
        {
            // Parts whose upper MIDR1 half is the SPC582B part number are treated as the other
            // family; every other value takes the extra UOPS and HSA reads and the recovery path.
            bool bIsSpc58x = ((_parms.Midr1.Value >> 16) != Spc58Const.MIDR1_PARTNUM_SPC582B);
            // value is reused as the output for each register read. Only the HSA result is kept in
            // hsaReg, so on SPC582B parts hsaReg stays 0 and the HSA path cannot run.
            uint value = 0;
            uint hsaReg = 0;

            uint stat = 0;
            string logString = $"DUT {_parms.DutId}: SSCM-> ";
            // A nonzero status means the read failed. Enum.GetName returns null for a code outside
            // PpcStatusCode, which leaves the name empty while the hex code still shows.
            stat = _parms.AlgoJtagDesignPpcOnce.ReadMem32(ref value, Spc58Const.SSCM_STATUS_AND_MEMCFG_ADDRESS);
            if (stat != 0) { throw new ViperExceptions.ViperException(ErrorCodes.VoltageRailError, $"DUT {_parms.DutId}: Failed to read SSCM_STAT register. Error code {Enum.GetName(typeof(PpcStatusCode), stat)} (0x{stat:X}).");}
            logString += $"STAT=0x{value:X8}";
            
            stat = _parms.AlgoJtagDesignPpcOnce.ReadMem32(ref value, Spc58Const.SSCM_PSA_ADDRESS);
            if (stat != 0) { throw new ViperExceptions.ViperException(ErrorCodes.VoltageRailError, $"DUT {_parms.DutId}: Failed to read PSA register. Error code {Enum.GetName(typeof(PpcStatusCode), stat)} (0x{stat:X}).");}
            logString += $", PSA=0x{value:X8}";
            
            stat = _parms.AlgoJtagDesignPpcOnce.ReadMem32(ref value, Spc58Const.SSCM_LCSTAT_ADDRESS);
            if (stat != 0) { throw new ViperExceptions.ViperException(ErrorCodes.VoltageRailError, $"DUT {_parms.DutId}: Failed to read LCSTAT register. Error code {Enum.GetName(typeof(PpcStatusCode), stat)} (0x{stat:X}).");}
            logString += $", LCSTAT=0x{value:X8}";
            
            if (bIsSpc58x)
            {
                stat = _parms.AlgoJtagDesignPpcOnce.ReadMem32(ref value, Spc58Const.SSCM_UOPS_ADDRESS);
                if (stat != 0) { throw new ViperExceptions.ViperException(ErrorCodes.VoltageRailError, $"DUT {_parms.DutId}: Failed to read SSCM_UOPS register. Error code {Enum.GetName(typeof(PpcStatusCode), stat)} (0x{stat:X}).");}
                logString += $", UOPS=0x{value:X8}";
               
                
                stat = _parms.AlgoJtagDesignPpcOnce.ReadMem32(ref value, Spc58Const.SSCM_HSA_ADDRESS);
                if (stat != 0) { throw new ViperExceptions.ViperException(ErrorCodes.VoltageRailError, $"DUT {_parms.DutId}: Failed to read HSA register. Error code {Enum.GetName(typeof(PpcStatusCode), stat)} (0x{stat:X}).");}
                logString += $", HSA=0x{value:X8}";
                hsaReg = value;
            }
            // This line is logged only after every read succeeds. A failed read throws first, and
            // its message names only the register that failed.
            Logger.Info(logString);
            if (bIsSpc58x)
            {
                // For example, HSA=0x00000001 takes this path and 0x00000000 skips it.
                if (hsaReg != 0u)
                {
                    foreach (SsdConfig c in this._parms.SsdConfigurations)
                    {
                        stat = this._fdCommand.EraseAllSectors(c, _parms.EraseTimeout);
                        if (stat != 0u)
                        {
                            throw new ViperExceptions.ViperException(ErrorCodes.BceProcessFailed, $"DUT {_parms.DutId}: Operation error. Error code {Enum.GetName(typeof(SsdErrorCode), stat)} (0x{stat:X}).");
                        }
                    }

                    // Power-down runs before power-up, and the pre-region ops then run again on
                    // the freshly powered part. Any pre-region op with Enabled set to false is
                    // skipped.
                    _powerDownOp.Run();
                    _powerUpOp.Run();
                    foreach (IRun irun in this._preRegionOps)
                    {
                        if (irun.Enabled)
                        {
                            irun.Run();
                        }
                    }
                }
            }

            stat = 0u;

            //TOT_GFLASH_VERIFY
            if (_parms.JobBceProcess == 1)
            {
                PpcHelper.WriteDebugLine($"Erase timeout: {_parms.EraseTimeout}");
                Logger.Info($"DUT {_parms.DutId}: Erasing... ");
                foreach (SsdConfig c in _parms.SsdConfigurations)
                {
                    stat = _fdCommand.EraseAllSectors(c, this._parms.EraseTimeout);
                    if (stat != 0u)
                    {
                        throw new ViperExceptions.ViperException(ErrorCodes.BceProcessFailed, $"DUT {_parms.DutId}: Operation error. Error code {Enum.GetName(typeof(SsdErrorCode), stat)} (0x{stat:X}).");
                    }
                }
            }

            //DCF_CAL_ERASED_FLASH_READ
            else if (_parms.JobBceProcess == 2)
            {
                // Blank-check failures report DcfProcessFailed, while erase failures report
                // BceProcessFailed, so the error code shows which stage failed.
                Logger.Info($"DUT {_parms.DutId}: Blank check... ");

                foreach (IMemoryRegion region in this._memoryRegionsForBlankCheck)
                {
                    stat = _fdCommand.BlankCheck((uint)region.MemoryMapOffset, (uint)region.ByteLength);
                    if (stat != 0u)
                    {
                        throw new ViperExceptions.ViperException(ErrorCodes.DcfProcessFailed, $"DUT {_parms.DutId}: Operation error. Error code {Enum.GetName(typeof(SsdErrorCode), stat)} (0x{stat:X}).");
                    }
                }
            }
            //TOT_GFLASH_VERIFY+DCF_CAL_ERASED_FLASH_READ
            else if (this._parms.JobBceProcess == 3)
            {
                PpcHelper.WriteDebugLine($"Erase timeout: {_parms.EraseTimeout}");
                Logger.Info($"DUT {_parms.DutId}: Erasing... ");
                foreach (SsdConfig c in this._parms.SsdConfigurations)
                {
                    stat = this._fdCommand.EraseAllSectors(c, _parms.EraseTimeout);
                    if (stat != 0u)
                    {
                        throw new ViperExceptions.ViperException(ErrorCodes.BceProcessFailed, $"DUT {_parms.DutId}: Operation error. Error code {Enum.GetName(typeof(SsdErrorCode), stat)} (0x{stat:X}).");
                    }
                }

                Logger.Info( $"DUT {_parms.DutId}: Blank check... ");
                foreach (IMemoryRegion region in this._memoryRegionsForBlankCheck)
                {
                    stat = this._fdCommand.BlankCheck((uint)region.MemoryMapOffset, (uint)region.ByteLength);
                    if (stat != 0u)
                    {
                        throw new ViperExceptions.ViperException(ErrorCodes.DcfProcessFailed, $"DUT {_parms.DutId}: Operation error. Error code {Enum.GetName(typeof(SsdErrorCode), stat)} (0x{stat:X}).");
                    }
                }
            }

            else if (this._parms.JobBceProcess == 4)
            {
                //Check blank first before erase.
                bool bNeedToErase = false;
                Logger.Info($"DUT {_parms.DutId}: Blank check... ");

                // The loop does not stop at the first non-blank region. Any nonzero status, not
                // only a non-blank result, sets the flag.
                foreach (IMemoryRegion region in this._memoryRegionsForBlankCheck)
                {
                    stat = this._fdCommand.BlankCheck((uint)region.MemoryMapOffset, (uint)region.ByteLength);
                    if (stat != 0u)
                    {
                        bNeedToErase = true;
                    }
                }

                // If every region passes, nothing is erased. Otherwise all configurations are
                // erased, and a second blank check must pass or the step throws.
                if (bNeedToErase)
                {
                    PpcHelper.WriteDebugLine($"Erase timeout: {_parms.EraseTimeout}");

                    Logger.Info($"DUT {_parms.DutId}: Erasing... ");
                    foreach (SsdConfig c in this._parms.SsdConfigurations)
                    {
                        stat = this._fdCommand.EraseAllSectors(c, _parms.EraseTimeout);
                        if (stat != 0u)
                        {
                            throw new ViperExceptions.ViperException(ErrorCodes.BceProcessFailed, $"DUT{_parms.DutId}: Operation error. Error code {Enum.GetName(typeof(SsdErrorCode), stat)} (0x{stat:X}).");
                        }
                    }

                    Logger.Info($"DUT {_parms.DutId}: Blank check... ");
                    foreach (IMemoryRegion region in this._memoryRegionsForBlankCheck)
                    {
                        stat = this._fdCommand.BlankCheck((uint)region.MemoryMapOffset, (uint)region.ByteLength);
                        if (stat != 0u)
                        {
                            throw new ViperExceptions.ViperException(ErrorCodes.DcfProcessFailed, $"DUT {_parms.DutId}: Operation error. Error code {Enum.GetName(typeof(SsdErrorCode), stat)} (0x{stat:X}).");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Validate and Test always return false. The data and message members below always return
        /// null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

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
}
