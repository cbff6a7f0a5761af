// The host's part, and no more: what a programming host does with the AlgoR8A plug-in, run
// against the device stand-in.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using AlgoFoundation;
using AlgoPhy;
using AlgoRtcR8A;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return Run(new VhdlMB3_V03Api(), args, Console.Out);
        }

        /// <summary>
        /// Runs the Programming flow, then the Read flow, with args[0] for region 0 (OTP Write) and
        /// args[1] for region 1 (OTP Verify), where "-" leaves a region out. Returns the exit code.
        /// </summary>
        public static int Run(VhdlMB3_V03Api api, string[] args, TextWriter output)
        {
            // Both positions are needed even when a region is left out, since "-" is the only way
            // to skip one.
            if (args.Length < 2)
            {
                output.WriteLine("usage: dotnet run --project example -- OTP_WRITE_FILE|- OTP_VERIFY_FILE|-");
                return 1;
            }

            var algo = new AlgoR8A { FpgaApi = api, DutId = 1 };
            algo.Init();
            var errors = new Collection<DriverValidationError>();
            output.WriteLine("Validate: {0}", algo.Validate(ref errors));
            algo.CollectDeviceInfo();

            var files = new Dictionary<int, byte[]>();
            for (var region = 0; region < 2; region++)
            {
                // Only regions named by a file become enabled, so the files[region] lookup in
                // RunFlow never misses for a region that the queue hands back.
                if (args[region] != "-")
                    files[region] = File.ReadAllBytes(args[region]);
            }
            // With "-" for both regions this is empty. The Programming queue then runs only the ID
            // check, while the Read queue throws DriverInternalError.
            var enabled = files.Keys.ToArray();

            var programmed = RunFlow("Programming", ExecutionFlowType.Programming, algo, enabled, files, output);
            var read = RunFlow("Read", ExecutionFlowType.Read, algo, enabled, files, output);
            // The Read flow runs even after a failed Programming flow. The exit code is 0 only
            // when both pass.
            return programmed && read ? 0 : 1;
        }

        private static bool RunFlow(string name, ExecutionFlowType type, AlgoR8A algo, int[] enabled, Dictionary<int, byte[]> files,
            TextWriter output)
        {
            // PowerDown sits in finally so the device loses power after a ViperException or any
            // other exception. Exceptions other than ViperException still propagate once power is
            // off.
            try
            {
                ((IRun)algo.PowerUp).Run();
                foreach (var step in algo.ConstructOperationQueue(type, enabled))
                {
                    // Pre-processing steps carry their own operation, and region steps carry only
                    // region indices.
                    if (step.Type == DriverOperationType.PreProcessing)
                        ((IRun)step.Operation).Run();
                    else
                        foreach (var region in step.Regions)
                            RunRegion(step.Type, algo.MemoryRegions[region], files[region], algo.FpgaApiMb3V03);
                }
                output.WriteLine("{0}: PASS", name);
                return true;
            }
            catch (ViperException e)
            {
                output.WriteLine("{0}: {1}: {2}", name, e.ErrorCode, e.Message);
                return false;
            }
            finally
            {
                ((IRun)algo.PowerDown).Run();
            }
        }

        /// <summary>
        /// Hands the whole region to its operations as one slice: the file, padded with 0xFF.
        /// </summary>
        private static void RunRegion(DriverOperationType type, MemoryRegionV4 region, byte[] file, VhdlMB3_V03Api api)
        {
            // The buffer covers the whole region, for example 768 slices of 0x200 bytes, which is
            // 393216 bytes. A file longer than that makes CopyTo throw, and the bytes after a
            // shorter file stay 0xFF.
            var data = new byte[region.NumberOfSlices * region.SliceSizeBytes];
            Array.Fill(data, (byte)0xFF);
            file.CopyTo(data, 0);
            // The offset is counted in slices, so a region at 0x100000 with 0x200-byte slices
            // starts at slice 2048.
            var slice = new MultiSlice
            {
                SliceOffset = region.StartAddress / region.SliceSizeBytes,
                NumberOfSlices = region.NumberOfSlices,
                Length = data.Length,
                Data = data
            };

            foreach (var operation in region.Operations)
            {
                // Read steps drive only producers and every other step drives only consumers. A
                // consumer that modifies the device runs only in a programming step, so a
                // verification step never writes.
                if (type == DriverOperationType.ReadRegion && operation is IProduceDataV3 reader)
                {
                    reader.BeginRange(region, 0);
                    reader.Read(slice);
                    reader.EndRange();
                }
                else if (type != DriverOperationType.ReadRegion && operation is IConsumeDataV3 writer
                         && (type == DriverOperationType.ProgrammingRegion || !writer.ModifiesDevice))
                {
                    writer.BeginRange(region, 0);
                    writer.BeginWrite(slice);
                    // The data is pushed between BeginWrite and EndWrite, and the operation
                    // expects it in that order.
                    api.StartWriteDmaTransfer(slice.Data, slice.Length);
                    writer.EndWrite(slice);
                    writer.EndRange();
                }
            }
        }
    }
}
