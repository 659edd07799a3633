/*
 * Builds parameters, device and AlgoPpc through the example's Program, then gives tests access by
 * region and operation name, with helpers that feed or collect a region's data whole or in parts.
 * The change action runs after the parameters are created and before the device and AlgoPpc, so
 * both see it. Parms stays the same object, so later edits such as VerifyMethod still change what
 * the operations do.
 */
using System;
using System.IO.Hashing;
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
            // Every host starts with Crc32 verification; tests switch to Standard through Parms.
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
            // Runs each pre-region operation in list order, so power-up comes before setup
            // releases the helper.
            foreach (IRun operation in Algo.PreRegionOperations)
            {
                operation.Run();
            }
        }

        public IMemoryRegion Region(string name)
        {
            // Single throws when no region, or more than one, has this name.
            return Algo.Regions.Single(region => region.Name == name);
        }

        public T Operation<T>(string regionName, string operationName) where T : IOperation
        {
            // OfType keeps only operations of type T before the name is matched, and Single throws
            // unless exactly one remains.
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

        /// <summary>
        /// One range of the whole region handed over as several multi-slices of slicesPerPart each.
        /// </summary>
        public void WriteInParts(string regionName, string operationName, byte[] data, int slicesPerPart)
        {
            IMemoryRegion region = Region(regionName);
            var operation = Operation<IConsumeDataV3>(regionName, operationName);
            // Each part is slicesPerPart slices long: two slices of 0x100 bytes make a 0x200-byte
            // part. data.Length must be a multiple of the part length, or the last range runs past
            // the array and throws.
            int partLength = slicesPerPart * (int)region.SliceSizeBytes;
            operation.BeginRange(region, 0);
            for (int offset = 0; offset < data.Length; offset += partLength)
            {
                var slice = new MultiSlice(slicesPerPart, data[offset..(offset + partLength)]);
                Device.DmaData = slice.Data;
                operation.BeginWrite(slice);
                operation.EndWrite(slice);
            }
            // EndRange gets the CRC-32 of the whole range as one int; the unchecked cast turns
            // values above int.MaxValue negative.
            operation.EndRange(new[] { (int)Crc32.HashToUInt32(data) });
        }

        public byte[] ReadInParts(string regionName, int slicesPerPart)
        {
            IMemoryRegion region = Region(regionName);
            var operation = Operation<IProduceDataV3>(regionName, "Read");
            int partLength = slicesPerPart * (int)region.SliceSizeBytes;
            // The buffer is sized to the whole region, so the range starts at slice 0 and covers
            // every slice.
            var data = new byte[region.ByteLength];
            operation.BeginRange(region, 0);
            for (int offset = 0; offset < data.Length; offset += partLength)
            {
                var slice = new MultiSlice(slicesPerPart, new byte[partLength]);
                // Each part is read into a new buffer and copied to its offset; a region length
                // that is not a multiple of the part length makes the last copy throw.
                operation.Read(slice);
                slice.Data.CopyTo(data, offset);
            }
            operation.EndRange();
            return data;
        }

        public static byte[] RandomData(long length, int seed)
        {
            var data = new byte[length];
            // A fixed seed gives the same bytes on every run, so a failure repeats.
            new Random(seed).NextBytes(data);
            return data;
        }
    }
}
