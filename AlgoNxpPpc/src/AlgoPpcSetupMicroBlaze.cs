/*
 * Loads code onto the MicroBlaze and then completes a startup handshake with it. Run passes the
 * JTAG design object held by the parameter object to MicroBlazeHandler.LoadByteCode together with
 * the FPGA API, then calls HandshakeWithMbCodeAtStartup on that same object. Enabled always
 * reports true because its setter discards the value. Validate and Test return false, the byte
 * methods return empty arrays, and the string methods return null.
 */
using System;
using System.Collections.ObjectModel;
using AlgoBase;
using NLog;
using DataIO.Viper.DriverInterface.Driver;

using AlgoPhy;

namespace AlgoNxpPpc
{
    [Serializable]
    public class AlgoPpcSetupMicroBlaze : IRun
    {
        private PpcParms _parms;

        private readonly IAlgoFpgaApi _fpgaApi;

        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public AlgoPpcSetupMicroBlaze(IAlgoFpgaApi fpgaApi, PpcParms parms)
        {
            _fpgaApi = fpgaApi;
            _parms = parms;
        }

        #region IOperation Members

        public bool Optional { get { return false; } }

        private bool _enabled = true;

        /// <summary>
        /// The empty setter means assigning false has no effect, so this step cannot be switched
        /// off through Enabled.
        /// </summary>
        public bool Enabled { get { return _enabled; } set { } }

        public string Name { get { return "Setup MicroBlaze support"; } }

        public bool ModifiesDevice { get { return false; } }

        public void Run()
        {
            // Loading Code to MicroBlaze:
            MicroBlazeHandler.LoadByteCode(_parms.AlgoJtagDesignPpcOnce, _fpgaApi);
            // The handshake runs only after LoadByteCode returns. If the load throws, no handshake
            // is attempted.
            _parms.AlgoJtagDesignPpcOnce.HandshakeWithMbCodeAtStartup();
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Put(string cmd)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public byte[] PutData(byte[] data)
        {
            // These return a zero-length array rather than null, unlike the power operations.
            return new byte[0];
        }

        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }

        public bool RunSerial { get { return false; } }
        #endregion
    }
}
