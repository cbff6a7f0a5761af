using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoFoundation;
using AlgoPhy;
using AlgoRtcR8A;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using Xunit;

namespace AlgoRtcR8A.Tests
{
    public class AlgoR8ATests
    {
        /// <summary>
        /// DeviceTests shares this through using static. FpgaApi and DutId are set before Init, as
        /// the host does.
        /// </summary>
        internal static AlgoR8A NewAlgo(VhdlMB3_V03Api api)
        {
            var algo = new AlgoR8A { FpgaApi = api, DutId = 1 };
            algo.Init();
            return algo;
        }

        [Fact]
        public void InitBuildsBothRegionsTheIdCheckAndThePowerSteps()
        {
            var algo = NewAlgo(new VhdlMB3_V03Api());

            Assert.Collection(algo.MemoryRegions,
                region => AssertRegion(region, "OTP Write", 0),
                region => AssertRegion(region, "OTP Verify", 0x100000));
            Assert.IsType<AlgoR8AIdCheck>(algo.PreRegionOperations[0]);
            Assert.IsType<AlgoR8APowerUp>(algo.PowerUp);
            Assert.IsType<AlgoR8APowerDown>(algo.PowerDown);
            var errors = new Collection<DriverValidationError>();
            Assert.True(algo.Validate(ref errors));
        }

        private static void AssertRegion(MemoryRegionV4 region, string name, long startAddress)
        {
            Assert.Equal(name, region.Name);
            Assert.Equal(startAddress, region.StartAddress);
            // Each region holds 768 × 0x200 = 393216 bytes.
            Assert.Equal(768, region.NumberOfSlices);
            Assert.Equal(0x200, region.SliceSizeBytes);
            Assert.Equal(new[] { "Program", "Read", "Verify" }, region.Operations.Select(operation => operation.Name));
        }

        [Fact]
        public void ProgrammingQueueCyclesPowerAndChecksTheIdBeforeRegionOne()
        {
            var algo = NewAlgo(new VhdlMB3_V03Api());

            // With both regions, power is cycled and the ID is checked again before region 1. With
            // no region, the Programming queue still holds the ID check.
            Assert.Equal(new[]
                {
                    "PreProcessing ID Check", "ProgrammingRegion 0", "VerificationRegion 0",
                    "PreProcessing Power Down", "PreProcessing Power Up", "PreProcessing ID Check",
                    "ProgrammingRegion 1", "VerificationRegion 1"
                },
                Describe(algo.ConstructOperationQueue(ExecutionFlowType.Programming, new[] { 0, 1 })));
            Assert.Equal(new[] { "PreProcessing ID Check" },
                Describe(algo.ConstructOperationQueue(ExecutionFlowType.Programming, new int[0])));
        }

        [Fact]
        public void ReadQueueReadsTheEnabledRegionsAndRefusesNone()
        {
            var algo = NewAlgo(new VhdlMB3_V03Api());

            Assert.Equal(new[] { "PreProcessing ID Check", "ReadRegion 0" },
                Describe(algo.ConstructOperationQueue(ExecutionFlowType.Read, new[] { 0 })));
            // Unlike Programming, Read treats both an empty array and null as an internal error.
            foreach (var none in new[] { new int[0], null })
            {
                var error = Assert.Throws<ViperException>(() => algo.ConstructOperationQueue(ExecutionFlowType.Read, none));
                Assert.Equal(ErrorCodes.DriverInternalError, error.ErrorCode);
            }
        }

        private static IEnumerable<string> Describe(Queue<DriverOperation> queue)
        {
            // Region steps have no operation, so they are described by their region indices.
            return queue.Select(step => $"{step.Type} {step.Operation?.Name ?? string.Join(",", step.Regions)}");
        }

        [Fact]
        public void ByteHelpersKeepTheirByteAndChecksumsWrapOverTheGivenLength()
        {
            var data = new AlgoR8AData();
            var parameters = new AlgoR8AParameters();
            var bytes = new byte[] { 0xFF, 0x02, 0x10 };

            // Each byte comes out as a space followed by two uppercase hex digits.
            Assert.Equal(" 01 AB", data.ConvertByteToString(new byte[] { 0x01, 0xAB }));
            Assert.Equal(0x34, data.LowByte(0x1234));
            Assert.Equal(0x12, data.SecondByte(0x1234));
            // Only the first 2 bytes count: 0xFF + 0x02 = 0x101, which keeps 0x01 in one byte, and
            // the 0x10 is left out.
            Assert.Equal(0x01, new AlgoR8ARead(null, parameters, 0x200, 0).CalculateCS(bytes, 2));
            Assert.Equal(0x01, new AlgoR8AWrite(null, parameters, 0x200).CalculateCS(bytes, 2));
            Assert.Equal(0x01, new AlgoR8AVerify(null, parameters, 0x200).CalculateCS(bytes, 2));
        }

        [Fact]
        public void CollectDeviceInfoSerializesTheDeviceInfo()
        {
            var algo = NewAlgo(new VhdlMB3_V03Api());

            Assert.Equal("{\"Item1\":1,\"Item2\":{},\"Item3\":{}}", algo.CollectDeviceInfo());
        }
    }
}
