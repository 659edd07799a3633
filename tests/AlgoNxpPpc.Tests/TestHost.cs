using System;
using System.Linq;
using AlgoNxpPpc;
using DataIO.Viper.DriverInterface.Driver;
using Device;
using Example;

namespace AlgoNxpPpc.Tests
{
    /// <summary>
    /// The example's host on a fresh device stand-in, with its parameters changed where a test
    /// needs it before AlgoPpc is made.
    /// </summary>
    internal class TestHost
    {
        public TestHost(Action<PpcParms> change = null)
        {
            Parms = Program.CreateParms(1, PpcAlgoVerifyMethod.Crc32);
            change?.Invoke(Parms);
            Device = Program.CreateDevice(Parms);
            Algo = new AlgoPpc(Device, Parms);
        }

        public PpcParms Parms { get; }

        public PpcDevice Device { get; }

        public AlgoPpc Algo { get; }

        public void Start()
        {
            foreach (IRun operation in Algo.PreRegionOperations)
            {
                operation.Run();
            }
        }

        public IMemoryRegion Region(string name)
        {
            return Algo.Regions.Single(region => region.Name == name);
        }

        public T Operation<T>(string regionName, string operationName) where T : IOperation
        {
            return Region(regionName).Operations.OfType<T>().Single(operation => operation.Name == operationName);
        }

        public void Write(string regionName, string operationName, byte[] data)
        {
            Program.Write(Operation<IConsumeDataV3>(regionName, operationName), Region(regionName), Device, data);
        }

        public byte[] Read(string regionName)
        {
            return Program.Read(Operation<IProduceDataV3>(regionName, "Read"), Region(regionName));
        }

        public static byte[] RandomData(long length, int seed)
        {
            var data = new byte[length];
            new Random(seed).NextBytes(data);
            return data;
        }
    }
}
