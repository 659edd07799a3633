using System;
using System.IO;
using System.IO.Hashing;
using AlgoJtagDesignNxpPpcOnce;
using AlgoNxpPpc;
using AlgoNxpPpc.StmSpc58;
using DataIO.Viper.DriverInterface.Driver;
using Device;
using NLog;
using ViperExceptions;

namespace Example
{
    /// <summary>
    /// The host's part: creates the device stand-in, the parameters of an SPC58N and AlgoPpc, then
    /// runs the operations in the host's order and programs the image into each region.
    /// </summary>
    public static class Program
    {
        #region Host

        public const uint Midr1Address = 0xFFFC0004;
        public const uint CheckedRegisterAddress = 0xFFFC0100;

        public static PpcDevice CreateDevice(PpcParms parms)
        {
            var device = new PpcDevice();
            device.JtagId = 0x0AD1C041;
            device.WriteWord(Midr1Address, Spc58Const.MIDR1_PARTNUM_SPC58N << 16);
            foreach (uint sscmRegister in new[] { Spc58Const.SSCM_STATUS_AND_MEMCFG_ADDRESS, Spc58Const.SSCM_UOPS_ADDRESS,
                Spc58Const.SSCM_PSA_ADDRESS, Spc58Const.SSCM_HSA_ADDRESS, Spc58Const.SSCM_LCSTAT_ADDRESS })
            {
                device.WriteWord(sscmRegister, 0);
            }
            device.FlashDriverParamAddress = parms.FlashDriver.InputParamStartAddress;
            return device;
        }

        public static PpcParms CreateParms(int jobBceProcess, PpcAlgoVerifyMethod verifyMethod)
        {
            const uint ram = Spc58Const.SPC58N_RAM_START_ADDRESS;
            return new PpcParms
            {
                DutId = 1,
                JobBceProcess = jobBceProcess,
                VerifyMethod = verifyMethod,
                VddCoreVoltage = 1.25f,
                JtagHelper = new JtagHelper(1000000, 6, 0x11, 100),
                OnceHelper = new OnceHelper(0, 0x60000000, 0xA4000000, 0x84000000, 0xB4000000, 0x94000000, 0xBC000000),
                RamStartAddress = ram,
                RamSizeForFlashDriver = 0x4000,
                // A blank placeholder image: the real flash driver is a target image we don't have.
                FlashDriver = new FlashDriver(new byte[0x100], ram, ram, ram + 0x3FF0, ram + 0x2000,
                    Spc58Const.FLASH_SLICE_SIZE, ram + 0x1000),
                MemoryRegionsForMmu = new[] { new Mmu(0x10000000, 0xC0000500, ram, ram | 0x3F) },
                SsdConfigurations = new[] { new SsdConfig(0xFFFE0000, 0, 0, 0x20) },
                Midr1 = new Register(Midr1Address, 0, 0xFFFFFFFF),
                RegisterSettings = new[] { new Register(CheckedRegisterAddress, 0x0000010A, 0xFFFFFFFF) },
                RegisterCheckings = new[] { new Register(CheckedRegisterAddress, 0x0000010A, 0x0000FFFF) },
                EraseTimeout = AlgoJtagDesignPpcOnce.TIMEOUT_15_SEC,
                ProgramTimeout = AlgoJtagDesignPpcOnce.TIMEOUT_5_SEC
            };
        }

        /// <summary>
        /// The image cut to the region and padded with the blank state to whole slices.
        /// </summary>
        public static byte[] RegionData(IMemoryRegion region, byte[] image)
        {
            var data = new byte[region.ByteLength];
            Array.Fill(data, PpcConst.FLASH_BLANKSTATE);
            Array.Copy(image, data, Math.Min(image.Length, data.Length));
            return data;
        }

        /// <summary>
        /// One range of the whole region; the slice data is handed to the device as the DMA stream.
        /// </summary>
        public static void Write(IConsumeDataV3 operation, IMemoryRegion region, PpcDevice device, byte[] data)
        {
            var slice = new MultiSlice(region.NumberOfSlices, data);
            operation.BeginRange(region, 0);
            device.DmaData = data;
            operation.BeginWrite(slice);
            operation.EndWrite(slice);
            operation.EndRange(new[] { (int)Crc32.HashToUInt32(data) });
        }

        public static byte[] Read(IProduceDataV3 operation, IMemoryRegion region)
        {
            var slice = new MultiSlice(region.NumberOfSlices, new byte[region.ByteLength]);
            operation.BeginRange(region, 0);
            operation.Read(slice);
            operation.EndRange();
            return slice.Data;
        }

        #endregion

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: IMAGE [JOBBCEPROCESS [VERIFYMETHOD]]");
                return 2;
            }
            LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().WriteToConsole("${message}"));
            byte[] image = File.ReadAllBytes(args[0]);
            PpcParms parms = CreateParms(args.Length > 1 ? int.Parse(args[1]) : 1,
                args.Length > 2 ? Enum.Parse<PpcAlgoVerifyMethod>(args[2]) : PpcAlgoVerifyMethod.Crc32);
            PpcDevice device = CreateDevice(parms);
            var algo = new AlgoPpc(device, parms);
            try
            {
                foreach (IRun operation in algo.PreRegionOperations)
                {
                    Run(operation);
                }
                Run(algo.EraseOperation);
                foreach (IMemoryRegion region in algo.Regions)
                {
                    byte[] data = RegionData(region, image);
                    byte[] readBack = null;
                    foreach (IOperation operation in region.Operations)
                    {
                        Console.WriteLine($"{region.Name}: {operation.Name}");
                        if (operation is IConsumeDataV3 consumer)
                        {
                            Write(consumer, region, device, data);
                        }
                        else
                        {
                            readBack = Read((IProduceDataV3)operation, region);
                        }
                    }
                    Console.WriteLine($"{region.Name}: read back equals image: {data.AsSpan().SequenceEqual(readBack)}, " +
                                      $"first bytes: {PpcHelper.ConvertByteArrayToHexString(readBack[..16])}");
                }
                foreach (IRun operation in algo.PostRegionOperations)
                {
                    Run(operation);
                }
            }
            catch (ViperException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }

        private static void Run(IRun operation)
        {
            if (operation.Enabled)
            {
                Console.WriteLine(operation.Name);
                operation.Run();
            }
        }
    }
}
