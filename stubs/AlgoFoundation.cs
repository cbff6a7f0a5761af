// Stand-in for the programming host's AlgoFoundation assembly, which can't be had here: the
// operation and memory-region contracts between the host and an algorithm, with only the
// members that the project and the example host use.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoFoundation
{
    public interface IRun
    {
        void Run();
    }

    public interface IOperation
    {
        string Name { get; }
        bool Enabled { get; set; }
        bool ModifiesDevice { get; }
        bool Validate(Collection<DriverValidationError> errors);
    }

    public interface ISliceOperation : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void EndRange();
    }

    public interface IConsumeDataV3 : ISliceOperation
    {
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
    }

    public interface IProduceDataV3 : ISliceOperation
    {
        void Read(IMultiSlice slice);
    }

    public interface IMemoryRegion
    {
        string Name { get; }
        int SliceSizeBytes { get; }
    }

    public interface IMultiSlice
    {
        long SliceOffset { get; }
        int NumberOfSlices { get; }
        int Length { get; }
        byte[] Data { get; }
    }

    /// <summary>
    /// The slices the host hands to an operation: SliceOffset counts slices from address 0.
    /// </summary>
    public class MultiSlice : IMultiSlice
    {
        public long SliceOffset { get; set; }
        public int NumberOfSlices { get; set; }
        public int Length { get; set; }
        public byte[] Data { get; set; }
    }

    public class MemoryRegionV4 : IMemoryRegion
    {
        public MemoryRegionV4(string name, int numberOfSlices, int sliceSizeBytes, long startAddress, long fileOffset,
            int pageSizeBytes, bool readOnly, int flags, Dictionary<string, string> features)
        {
            Name = name;
            NumberOfSlices = numberOfSlices;
            SliceSizeBytes = sliceSizeBytes;
            StartAddress = startAddress;
        }

        public string Name { get; }
        public int NumberOfSlices { get; }
        public int SliceSizeBytes { get; }
        public long StartAddress { get; }
        public List<ISliceOperation> Operations { get; } = new List<ISliceOperation>();
    }

    public static class MemoryRegionV4Features
    {
        public const string BlankSpaceOptimizationDisabled = "BlankSpaceOptimizationDisabled";
    }

    public class MemoryRange
    {
    }
}
