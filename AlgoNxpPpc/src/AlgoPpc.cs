using System.Collections.Generic;
using AlgoJtagDesignNxpPpcOnce;
using AlgoNxpPpc.StmSpc58;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoNxpPpc
{
    /// <summary>
    /// The algorithm the host loads: it creates the operations and regions on one parameter set.
    /// The host runs PreRegionOperations, EraseOperation, each region's Operations and then
    /// PostRegionOperations.
    /// </summary>
    public class AlgoPpc
    {
        /// <summary>
        /// The jtag design object is stored in parms before any operation is built. Every operation
        /// and region below shares it through this one parms instance.
        /// </summary>
        public AlgoPpc(IAlgoFpgaApi api, PpcParms parms)
        {
            parms.AlgoJtagDesignPpcOnce = new AlgoJtagDesignPpcOnce(api);
            parms.AlgoRef = this;

            var powerUp = new AlgoPpcPowerUpOperation(api, parms);
            var powerDown = new AlgoPpcPowerDownOperation(api, parms);
            var setupMicroBlaze = new AlgoPpcSetupMicroBlaze(api, parms);
            var initialize = new AlgoPpcInitializeOperation(api, parms);

            // Both regions use SsdConfigurations[0], so parms needs at least one configuration.
            var codeFlash = new AlgoPpcFlash("Code Flash", parms.SsdConfigurations[0], Spc58Const.CODE_FLASH_START_ADDRESS,
                Spc58Const.CODE_FLASH_SIZE, Spc58Const.FLASH_SLICE_SIZE, PpcConst.FLASH_BLANKSTATE, new Dictionary<string, string>(), api, parms);
            var utest = new AlgoPpcUtest("UTEST", parms.SsdConfigurations[0], Spc58Const.UTEST_START_ADDRESS,
                Spc58Const.UTEST_SIZE, Spc58Const.FLASH_SLICE_SIZE, PpcConst.FLASH_BLANKSTATE, new Dictionary<string, string>(), api, parms);

            PreRegionOperations = new List<IRun> { powerUp, setupMicroBlaze, initialize };
            Regions = new List<IMemoryRegion> { utest, codeFlash };
            // The erase covers only code flash. It gets the same powerUp, powerDown,
            // setupMicroBlaze and initialize objects as the pre- and post-region lists, not
            // copies.
            EraseOperation = new AlgoSpc58Erase(api, parms, new List<IMemoryRegion> { codeFlash }, powerUp, powerDown,
                new List<IRun> { setupMicroBlaze, initialize });
            PostRegionOperations = new List<IRun> { powerDown };
        }

        public IList<IRun> PreRegionOperations { get; }

        public IList<IMemoryRegion> Regions { get; }

        public IRun EraseOperation { get; }

        public IList<IRun> PostRegionOperations { get; }
    }
}
