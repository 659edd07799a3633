/*
 * Powers the target MCU down through the FPGA API in a fixed order. It drives pins EX10 and EX18
 * low, waits 1 ms, asserts reset through MBControl, drops the I/O supply, and then drops the core
 * supply only when the configured core voltage is above 0.5, ending with a 10 ms wait. The
 * instance keeps the API and parameter object from construction and exposes them through the IRun
 * contract. Validate and Test return false, and the data and string members return null.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using NLog;
using DataIO.Viper.DriverInterface.Driver;

using AlgoPhy;

namespace AlgoNxpPpc
{
    [Serializable]
    public class AlgoPpcPowerDownOperation : IRun
    {
        /// <summary>
        /// Both references are stored as given. Run dereferences them without a null check, so a
        /// null argument only fails when Run is called.
        /// </summary>
        private IAlgoFpgaApi _fpgaApi;
        private PpcParms _parms;
        
        public AlgoPpcPowerDownOperation(IAlgoFpgaApi fpgaApi, PpcParms parameter)
        {
            _fpgaApi = fpgaApi;
            _parms = parameter;
        }
        

        #region IOperation Members

        public bool Optional { get { return false; } }

        private bool _enabled = true;

        /// <summary>
        /// The setter stores the value, so a caller can turn this step off, unlike the MicroBlaze
        /// setup whose setter ignores it.
        /// </summary>
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }

        public string Name { get { return "MCU Power Down"; } }

        public bool ModifiesDevice { get { return false; } }

        public bool RunSerial { get { return false; } }

        public void Run()
        {
            _fpgaApi.SetPin("EX10", false);
            _fpgaApi.SetPin("EX18", false);
            Thread.Sleep(1);

            // Reset is asserted after the pins go low and before either supply is switched off.
            _fpgaApi.MBControl(AlgoPhy.MBControlE.MB_ASSERT_RESET, true);

            _fpgaApi.VioPowerDown();

            // The parameter object is read at Run time, not copied. For example, a VddCoreVoltage
            // of 0 skips VccPowerDown, which matches the VddVoltage > 0.5 guard in the power-up
            // operation.
            if (_parms.VddCoreVoltage>0.5)
            {
                _fpgaApi.VccPowerDown();
            }

            Thread.Sleep(10);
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
