/*
 * Powers the target MCU up through the FPGA API. It asserts reset first, drives EX10 and EX18 low
 * and EX9, EX5 and EX17 high, raises the core supply only when VddVoltage is above 0.5, and then
 * raises the I/O supply and waits 10 ms. VddVoltage starts from the parameter object's core
 * voltage and VioVoltage starts at 3.3. Both have public setters, so a caller can change them
 * between construction and Run. Run itself never releases reset.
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
    public class AlgoPpcPowerUpOperation : IRun
    {
        private IAlgoFpgaApi _fpgaApi;
        private PpcParms _parms;
        /// <summary>
        /// This is a copy taken in the constructor, so later changes to _parms.VddCoreVoltage do
        /// not reach Run; power-down reads _parms directly instead.
        /// </summary>
        public float VddVoltage { get; set; }
        public float VioVoltage { get; set; }

        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        
        public AlgoPpcPowerUpOperation(IAlgoFpgaApi fpgaApi, PpcParms parameter)
        {
            _fpgaApi = fpgaApi;
            _parms = parameter;
            VddVoltage = _parms.VddCoreVoltage;
            // The I/O level is fixed at 3.3 here and is not taken from the parameter object.
            VioVoltage = 3.3f;
        }

        #region IOperation Members

        public bool Optional { get { return false; } }

        private bool _enabled = true;

        public bool Enabled { get { return _enabled; } set { _enabled = value; } }

        public string Name { get { return "MCU Power Up"; } }

        public bool ModifiesDevice { get { return false; } }

        public bool RunSerial { get { return false; } }

        public void Run()
        {
            // Reset goes active before any pin or supply changes.
            _fpgaApi.MBControl(AlgoPhy.MBControlE.MB_ASSERT_RESET, true);

            _fpgaApi.SetPin("EX10", false);
            _fpgaApi.SetPin("EX18", false);

            _fpgaApi.SetPin("EX9", true);
            _fpgaApi.SetPin("EX5", true);
            _fpgaApi.SetPin("EX17", true);

            // For example, with VddVoltage 1.2 both supplies come up, core first. With VddVoltage
            // 0 only VioPowerUp runs.
            if (VddVoltage > 0.5)
            {
                _fpgaApi.VccPowerUp(VddVoltage);
            }

            _fpgaApi.VioPowerUp(VioVoltage);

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
