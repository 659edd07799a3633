using System;
using System.Collections.ObjectModel;
using AlgoBase;
using AlgoFoundation;
using NLog;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

using AlgoPhy;

namespace AlgoNxpPpc
{
    /// <summary>
    /// Each step throws on the first non-zero status, so a failure stops initialization and none of
    /// the later steps run.
    /// </summary>
    [Serializable]
    public class AlgoPpcInitializeOperation : IRun
    {
        private IAlgoFpgaApi _fpgaApi;
        private PpcParms _parms;

        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public AlgoPpcInitializeOperation(IAlgoFpgaApi fpgaApi, PpcParms parameter)
        {
            _fpgaApi = fpgaApi;
            _parms = parameter;
        }

        #region IOperation Members

        public bool Optional { get { return false; } }

        private bool _enabled = true;

        public bool Enabled { get { return _enabled; } set { _enabled = value; } }

        public string Name { get { return "MCU Initialize"; } }

        public bool ModifiesDevice { get { return false; } }

        public bool RunSerial { get { return false; } }

        /// <summary>
        /// Opens ONCE access, reads MIDR1, sets up MMU, RAM and registers, checks registers, then
        /// loads the flash driver into target RAM.
        /// </summary>
        public void Run()
        {
            var once = _parms.AlgoJtagDesignPpcOnce;
            // Filled by InitializeOnce and logged only after its status has passed.
            uint jtagId = 0;
            uint status = once.InitializeOnce(_parms.JtagHelper.TckFrequency,
                _parms.JtagHelper.TapAccessOpCode, _parms.JtagHelper.IrLength, _parms.JtagHelper.InitDelay,
                _parms.BamOffset,
                _parms.OnceHelper.CpuScrCtlValue,
                _parms.OnceHelper.OpCodeForOri, _parms.OnceHelper.OpCodeForLhzu,
                _parms.OnceHelper.OpCodeForLwzu, _parms.OnceHelper.OpCodeForSthu,
                _parms.OnceHelper.OpCodeForStwu, _parms.OnceHelper.OpCodeForStmw,
                ref jtagId);
            CheckStatus(status, ErrorCodes.EXCEPTION_ALGO_ERROR_MB_NOT_RESPONDING, "ONCE initialization");
            Logger.Info($"DUT {_parms.DutId}: JTAG ID 0x{jtagId:X8}");

            uint midr1 = 0;
            status = once.ReadMem32(ref midr1, _parms.Midr1.Address);
            CheckStatus(status, ErrorCodes.Api_ReadMemoryFailed, "Reading MIDR1");
            // Written back into the shared parameters object, where other operations holding it
            // can read it.
            _parms.Midr1.Value = midr1;

            // Entries are written in list order; an empty list skips MMU setup.
            foreach (Mmu mmu in _parms.MemoryRegionsForMmu)
            {
                status = once.InitializeMmu(mmu.Mas0, mmu.Mas1, mmu.Mas2, mmu.Mas3);
                CheckStatus(status, ErrorCodes.Api_WriteMemoryFailed, "MMU initialization");
            }

            status = once.InitializeRam(_parms.RamStartAddress, _parms.RamSizeForFlashDriver);
            CheckStatus(status, ErrorCodes.Api_WriteMemoryFailed, "RAM initialization");

            foreach (Register register in _parms.RegisterSettings)
            {
                status = once.WriteMem32(register.Address, register.Value);
                CheckStatus(status, ErrorCodes.Api_WriteMemoryFailed, $"Writing register 0x{register.Address:X8}");
            }

            // These checks run only after all register writes. A mismatch throws with the response
            // text instead of a status code.
            foreach (Register register in _parms.RegisterCheckings)
            {
                MbApiResponse response = once.VerifyMem32(register.Address, register.Value, register.Mask);
                if (response.Fail)
                    throw new ViperException(ErrorCodes.Api_VerifyMemoryFailed, $"DUT {_parms.DutId}: {response.ResponseString}");
            }

            // Loaded last, after MMU, RAM and registers are set. The whole App array is sent as
            // one block.
            status = once.LoadMemoryNoDma(_parms.FlashDriver.DestinationAddress, (uint)_parms.FlashDriver.App.Length, _parms.FlashDriver.App);
            CheckStatus(status, ErrorCodes.Api_LoadMemoryFailed, "Loading the flash driver");
        }

        /// <summary>
        /// Zero means success. Any other value throws with the given error code, and a code missing
        /// from PpcStatusCode shows only in hex.
        /// </summary>
        private void CheckStatus(uint status, ErrorCodes errorCode, string step)
        {
            if (status != 0)
                throw new ViperException(errorCode,
                    $"DUT {_parms.DutId}: {step} failed with error {Enum.GetName(typeof(PpcStatusCode), status)} (0x{status:X}).");
        }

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
