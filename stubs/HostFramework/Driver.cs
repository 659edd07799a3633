// Stand-in for the programmer host's driver libraries DataIO.Viper.DriverInterface and
// DataIO.Viper.DriverBase: the operation and memory region types the host runs, and the
// multi-slice it hands to the operations.
using System.Collections.Generic;
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.DriverInterface.Driver
{
    public interface IOperation
    {
        string Name { get; }

        bool Enabled { get; set; }
    }

    public interface IRun : IOperation
    {
        void Run();
    }

    public interface IConsumeDataV3 : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);

        void BeginWrite(IMultiSlice slice);

        void EndWrite(IMultiSlice slice);

        void EndRange(int[] rangeCrc);
    }

    public interface IProduceDataV3 : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);

        void Read(IMultiSlice dataSlice);

        void EndRange();
    }

    public interface IMultiSlice
    {
        long NumberOfSlices { get; }

        byte[] Data { get; }
    }

    public interface IMemoryRegion
    {
        string Name { get; }

        long NumberOfSlices { get; }

        long SliceSizeBytes { get; }

        long MemoryMapOffset { get; }

        long ByteLength { get; }

        IList<IOperation> Operations { get; }
    }

    public class DriverValidationError
    {
    }

    public class MultiSlice : IMultiSlice
    {
        public MultiSlice(long numberOfSlices, byte[] data)
        {
            NumberOfSlices = numberOfSlices;
            Data = data;
        }

        public long NumberOfSlices { get; }

        public byte[] Data { get; }
    }
}

namespace DataIO.Viper.DriverBase.Driver
{
    public class MemoryRegionV4 : IMemoryRegion
    {
        public MemoryRegionV4(string name, long numberOfSlices, long sliceSizeBytes, long firstSlice, byte blankState,
            long pageSizeBytes, bool readOnly, long memoryMapOffset, IDictionary<string, string> features)
        {
            Name = name;
            NumberOfSlices = numberOfSlices;
            SliceSizeBytes = sliceSizeBytes;
            MemoryMapOffset = memoryMapOffset;
            Operations = new List<IOperation>();
        }

        public string Name { get; }

        public long NumberOfSlices { get; }

        public long SliceSizeBytes { get; }

        public long MemoryMapOffset { get; }

        public long ByteLength { get { return NumberOfSlices * SliceSizeBytes; } }

        public IList<IOperation> Operations { get; }
    }
}
