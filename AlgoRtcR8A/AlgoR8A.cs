/*
 * Drives programming, verification and reading for one device type through an FPGA interface. The
 * constructor fixes the device metadata. Init builds one shared AlgoR8AParameters object, the
 * power-up and power-down steps, an ID check and two memory regions, each with write, read and
 * verify operations. ConstructOperationQueue turns a flow type and the enabled region indexes into
 * an ordered queue of those steps. AlgoR8AData holds the API and parameters that Init hands it,
 * and it runs the startup handshake with the loaded byte code. Its API-using methods therefore
 * need Init to have run first.
 */
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using VallaLia;
using DataIO.LumenX.Utilities;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using ViperExceptions;

namespace AlgoRtcR8A
{
    public class AlgoR8A : BaseAlgo, IDriverOperationQueue
    {
        public AlgoR8AData R8AData { get; set; }

        public SolveVio SolveVio { get; set; }

        public AlgoR8AParameters R8AParameters { get; set; }

        /// <summary>
        /// Jobs - operations to be performed in correct order
        /// </summary>
        public enum JobProgVerifyProcessR8A : int
        {
            [Description("Program and Verify")]
            ProgrammingVerify = 0
        }

        public enum JobBceProcessEraseR8A : int
        {
            [Description("Disabled")]
            None = 0

        }

        /// <summary>
        /// Every value that CalculateDriverId reads (DeviceId, Version, AlgoTypeVersion,
        /// AlgoFlavor) is assigned before it is called, so moving any of those assignments below it
        /// would change the resulting DriverId.
        /// </summary>
        public AlgoR8A()
        {
            Name = "R8Axx support";
            DriverFeature = "R8Axx support";
            Keywords = "R8Axx Algo";
            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;

            DeviceId = 66416;
            MemorySize = "2048kByte";
            Manufacturer = ManufacturerList.Renesas;

            DeviceMenuName = "R8A779G4";
            DevicePackage = "BGA1135";
            AdapterListString = "210149";

            // The total number of user pages can be computed by dividing the size of the user memory
            // by the programming page size.
            NumUserPages = 768;

            McuId = 2207793267;
            McuFlashSize = 0x60000u;
            // PageSize 512 times NumUserPages 768 gives 393216 bytes, which equals McuFlashSize
            // 0x60000 and the MaxDmaTransferSize feature that Init gives both regions.
            PageSize = 512;

            IoVoltageLevels = VoltageLevels.AutoDetect;

            PartNamesString = "R8A779G4";

            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            IoVoltageLevels = VoltageLevels.AutoDetect;
            // EX7 and EX8 are also the pin names passed to UART_Setup in
            // AlgoR8AData.SetUpMicroBlaze.
            PinResourceFilter = new[] { "EX1&SKIP", "EX2&SKIP", "EX3&SKIP", "EX4&SKIP", "EX7", "EX8&SKIP", "EX16", "EX10&SKIP", "EX11&SKIP", "EX13&SKIP", "EX18&SKIP" };

            AlgoVersioning = new AlgoVersioning("MB_3_V03");
            // R8AData gets only the back-reference here, and its API and parameters stay null
            // until Init calls R8AData.Init.
            R8AData = new AlgoR8AData(this);

            // ConstructOperationQueue converts this value with Convert.ToInt32 and switches on it,
            // so it picks the program-and-verify or verify-only branch.
            JobProcessEnum = JobProgVerifyProcessR8A.ProgrammingVerify;
            JobBceProcessEnum = JobBceProcessEraseR8A.None;

            // The verify start offset 100000 hex named here matches the 0x00100000 passed when
            // Flash2 is built in Init.
            FootNotes = "This algo support OTP key write and verify. Please select proper file for MemoryRegion <OTP Write> and MemoryRegion <OTP Verify>.\n" +
                        "For the data file Load Settings,\n" +
                        "MemoryRegion <OTP Write>,  please select <Use custom settings>, Binary, Start Offset: 0(hex).\n" +
                        "MemoryRegion <OTP Verify>, please select <Use custom settings>, Binary, Start Offset: 100000(hex).\n" +
                        "LFM task is not supported.\n";
        }

        /// <summary>
        /// Init copies this value into R8AParameters, so a change made after Init is not seen by
        /// the operations.
        /// </summary>
        [Configurable("MCU ID", ConfigurationAccess.Br0, "from Register 0x40015800 - Mask: 0x00000FFF", ConfigurationPresentation.HexNumber)]
        public UInt32 McuId { get; set; }

        [Configurable("Data File CRC", ConfigurationAccess.Private, "", ConfigurationPresentation.HexNumber)]
        public UInt32 DataFileCRC { get; set; }

        [Configurable("Actual Data File Sizes User", ConfigurationAccess.Private, "", ConfigurationPresentation.HexNumber)]
        public UInt32 DataFileSize { get; set; }

        [Configurable("PageSize", ConfigurationAccess.Private, "", ConfigurationPresentation.HexNumber)]
        public UInt32 PageSize { get; set; }

        [Configurable("MCU Flash Size", ConfigurationAccess.Private, "", ConfigurationPresentation.HexNumber)]
        public UInt32 McuFlashSize { get; set; }

        /// <summary>
        /// Flash1 and Flash2 stay null until Init creates and registers them.
        /// </summary>
        [MemoryRegion("R8A write")]
        public MemoryRegionV4 Flash1 { get; set; }

        [MemoryRegion("R8A verify")]
        public MemoryRegionV4 Flash2 { get; set; }

        /// <summary>
        /// One AlgoR8AParameters instance is handed to R8AData, the power steps, the ID check and
        /// every region operation, so all of them share its McuId, DutId, McuFlashSize and
        /// SolveVio.
        /// </summary>
        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The as cast yields null when FpgaApi is another type, and that value is what every
            // operation built below receives.
            FpgaApiMb3V03 = FpgaApi as VhdlMB3_V03Api;

            R8AParameters = new AlgoR8AParameters
            {
                AlgoRef = this,
                IsDebug = false,
                DutId = DutId,
                JobProcess = (int)JobProgVerifyProcessR8A.ProgrammingVerify,
                McuId = McuId,
                SolveVio = new VallaLia.SolveVio(FpgaApiMb3V03),
                McuFlashSize = McuFlashSize
            };

            // R8AData.Init must run before any R8AData method that touches the API or the
            // parameters.
            R8AData.Init(FpgaApiMb3V03, R8AParameters);

            var features = new Dictionary<string, string>();
            features.Add(MemoryRegionV4Features.BlankSpaceOptimizationDisabled, "true");
            features.Add("MaxDmaTransferSize", "393216");

            // At the beginning: Power up the device, read ID
            PowerUp = new AlgoR8APowerUp(FpgaApiMb3V03, R8AParameters);

            // At the end: Power down the device
            PowerDown = new AlgoR8APowerDown(FpgaApiMb3V03, R8AParameters);

            // ConstructOperationQueue refers to this ID check as PreRegionOperations[0], so it
            // must stay the first entry in that list.
            PreRegionOperations.Add(new AlgoR8AIdCheck(FpgaApiMb3V03, R8AParameters, R8AData));

            // Region 0 has 768 pages of 0x200 bytes. Its operations are added in write, read,
            // verify order, and Flash2 differs only in its name and in 0x00100000 as its fourth
            // argument.
            Flash1 = new MemoryRegionV4("OTP Write", NumUserPages, 0x00000200, 0, 0, 0x00000200, false, 0, features);
            MemoryRegions.Add(Flash1);

            Flash1.Operations.Add(new AlgoR8AWrite(FpgaApiMb3V03, R8AParameters, 0x00000200));
            Flash1.Operations.Add(new AlgoR8ARead(FpgaApiMb3V03, R8AParameters, 0x00000200, 0));
            Flash1.Operations.Add(new AlgoR8AVerify(FpgaApiMb3V03, R8AParameters, 0x00000200));

            // Region index 1 in ConstructOperationQueue refers to this region, because it is the
            // second one added to MemoryRegions.
            Flash2 = new MemoryRegionV4("OTP Verify", NumUserPages, 0x00000200, 0x00100000, 0, 0x00000200, false, 0, features);
            MemoryRegions.Add(Flash2);

            Flash2.Operations.Add(new AlgoR8AWrite(FpgaApiMb3V03, R8AParameters, 0x00000200));
            Flash2.Operations.Add(new AlgoR8ARead(FpgaApiMb3V03, R8AParameters, 0x00000200, 0));
            Flash2.Operations.Add(new AlgoR8AVerify(FpgaApiMb3V03, R8AParameters, 0x00000200));

        }

        /// <summary>
        /// Only the pre-region and post-region operation lists are passed to ValidateOperations;
        /// the operations inside Flash1 and Flash2 are not part of this check.
        /// </summary>
        public override bool Validate(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        /// <summary>
        /// Serializes freshly constructed DeviceInfo and Versioning objects together with the value
        /// 1, logs the JSON and returns it.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            var myDeviceInfo = new DeviceInfo();
            var myVersioning = new Versioning();
            var jsonObject = new JsonObject<int, DeviceInfo, Versioning>(1, myDeviceInfo, myVersioning);

            string resultJsonString = JsonConvert.SerializeObject(jsonObject);

            FpgaDesign.Logger.Info("{0}", resultJsonString);

            return resultJsonString;
        }


        /// <summary>
        /// construct the operation queue
        /// </summary>
        /// <param name="type"></param>
        /// <param name="enabledRegions"></param>
        /// <returns></returns>
        public Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            // For the program-and-verify job with enabledRegions {0,1}, the queue becomes: ID
            // check, program R0, verify R0, power down, power up, ID check, program R1, verify R1.
            // Flow types other than Programming and Read return an empty queue.
            var opQueue = new Queue<DriverOperation>();

            var programProcess = Convert.ToInt32(JobProcessEnum);

            if (type == ExecutionFlowType.Programming)
            {
                Console.WriteLine("  Programming/Verify: Add Operation to the Queue: {0} ", PreRegionOperations[0].Name);
                // In the programming flow the ID check is always queued first, even when
                // enabledRegions is null or lists no known region.
                opQueue.Enqueue(new DriverOperation(DriverOperationType.PreProcessing, PreRegionOperations[0]));

                var bceProcess = Convert.ToInt32(JobBceProcessEnum);
                Console.WriteLine("  B C E - Value: {0} ", bceProcess);

                // A null enabledRegions adds no region work at all, and unlike the read flow it
                // does not throw.
                if (enabledRegions != null && enabledRegions.Contains(0))
                {
                    switch (programProcess)
                    {
                        case (int)JobProgVerifyProcessR8A.ProgrammingVerify:
                            Console.WriteLine("  Add Region0 Programming & Verify to the Queue");
                            opQueue.Enqueue(new DriverOperation(DriverOperationType.ProgrammingRegion, null, new int[] { 0 })); // Program & verify R0
                            opQueue.Enqueue(new DriverOperation(DriverOperationType.VerificationRegion, null, new int[] { 0 })); // verify R0
                            break;

                        // verify only
                        case 1:
                            // In the verify-only branch, a region's programming step is left out
                            // and only its verification is queued.
                            Console.WriteLine("  Add Region0 Verify only to the Queue");
                            opQueue.Enqueue(new DriverOperation(DriverOperationType.VerificationRegion, null, new int[] { 0 })); // verify R0
                            break;
                    }
                }

                if (enabledRegions != null && enabledRegions.Contains(1))
                {
                    switch (programProcess)
                    {
                        case (int)JobProgVerifyProcessR8A.ProgrammingVerify:
                            Console.WriteLine("  Add Region1 Programming & Verify to the Queue");
                            // Before region 1 is programmed, the device is powered down, powered
                            // up and ID-checked again. This happens in the program-and-verify
                            // branch only; the verify-only branch for region 1 goes straight to
                            // verification.
                            opQueue.Enqueue(new DriverOperation(DriverOperationType.PreProcessing,
                                                                PowerDown,
                                                                null));

                            opQueue.Enqueue(new DriverOperation(DriverOperationType.PreProcessing,
                                                                PowerUp,
                                                                null));

                            opQueue.Enqueue(new DriverOperation(DriverOperationType.PreProcessing, PreRegionOperations[0], null));

                            opQueue.Enqueue(new DriverOperation(DriverOperationType.ProgrammingRegion, null, new int[] { 1 })); // Program & verify R1
                            opQueue.Enqueue(new DriverOperation(DriverOperationType.VerificationRegion, null, new int[] { 1 })); // verify R1
                            break;

                        // verify only
                        case 1:
                            Console.WriteLine("  Add Region1 Verify only to the Queue");
                            opQueue.Enqueue(new DriverOperation(DriverOperationType.VerificationRegion, null, new int[] { 1 })); // verify R1
                            break;
                    }
                }

            }
            else if (type == ExecutionFlowType.Read)
            {
                // The read flow queues the ID check first and then one ReadRegion operation that
                // carries every enabled index together.
                Console.WriteLine("  READ Operation: Add Operation to the Queue: {0} ", PreRegionOperations[0].Name);
                opQueue.Enqueue(new DriverOperation(DriverOperationType.PreProcessing, PreRegionOperations[0]));

                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // With a null or empty enabledRegions the method throws, and the partly built
                    // queue is discarded.
                    opQueue.Enqueue(new DriverOperation(DriverOperationType.ReadRegion, null, enabledRegions)); // Read Region active only
                }
                else
                    throw (new ViperException(ErrorCodes.DriverInternalError, "ConstructOperationQueue has been called without a region enabled."));
            }
            return opQueue;
        }

    }

    /// <summary>
    /// Holds the API and the shared parameters for the handshake and setup steps, together with
    /// byte and logging helpers.
    /// </summary>
    public class AlgoR8AData
    {
        /// <summary>
        /// The logger is static, so every instance of this class writes through the same logger.
        /// </summary>
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();
        public AlgoR8A Ref;
        VhdlMB3_V03Api _api;
        AlgoR8AParameters _params;

        /// <summary>
        /// This constructor leaves Ref null, and Init is still needed before any method that uses
        /// the API.
        /// </summary>
        public AlgoR8AData() { }

        public AlgoR8AData(AlgoR8A classRef)
        {
            Ref = classRef;
        }

        public void Init(VhdlMB3_V03Api api, AlgoR8AParameters parameter)
        {
            _api = api;
            _params = parameter;
        }

        /// <summary>
        /// Reads the version word, then polls the status word up to 10 times, back to back with no
        /// delay, for 0x12050baa. Once that value is seen it writes command 0x0F and polls up to 10
        /// more times for 0x67090055. If either value is not seen, it throws.
        /// </summary>
        public void HandshakeWithMbCodeAtStartup()
        {
            Logger.Info(" UART --- Init ByteCode Done.");

            UInt32 dataRead = _api.MBReadMemory(SolveVio.MbRegister.MB_DATA, false);
            Logger.Info(" Serial --- Version from JTAG c-code: {0:X8}", dataRead);

            for (int i = 0; i < 10; i++)
            {
                dataRead = _api.MBReadMemory(SolveVio.MbRegister.MB_STATUS_WORD, false);
                Logger.Info(" Serial --- Check if ByteCode is running 1st HS: {0:X8}", dataRead);
                if (dataRead == 0x12050baa) break;
            }

            // If the loop ran out without a match, dataRead holds the last value read, so this
            // check is what catches the failure.
            if (dataRead != 0x12050baa)
                throw new ViperException(ErrorCodes.DriverInternalError, " MB - ByteCode did not start up. ");

            // The command word is written only after the first expected status value has been
            // seen.
            _api.MBWriteMemory(0x0000000F, SolveVio.MbRegister.MB_COMMAND_WORD, false);

            for (int i = 0; i < 10; i++)
            {
                dataRead = _api.MBReadMemory(SolveVio.MbRegister.MB_STATUS_WORD, false);
                Logger.Info(" Serial --- Check if ByteCode is running 2nd HS: {0:X8}", dataRead);
                if (dataRead == 0x67090055) break;
            }

            if (dataRead != 0x67090055)
                throw new ViperException(ErrorCodes.DriverInternalError, " MB - ByteCode did not react to first initial handshake. ");

        }
        /// <summary>
        /// The order matters: the byte code is loaded, then the handshake confirms it is running,
        /// and only then is the UART set up at 921600 baud on pins EX8 and EX7.
        /// </summary>
        public void SetUpMicroBlaze()
        {
            MicroBlazeHandler.LoadByteCode(_params.SolveVio, _api);
            HandshakeWithMbCodeAtStartup();
            _api.UART_Setup(921600, 0x00000003, "EX8", "EX7");
        }

        /// <summary>
        /// Each byte becomes a space plus two uppercase hex digits, so {0x0A, 0xFF} gives " 0A FF".
        /// There is no null check, so a null buffer makes the foreach throw NullReferenceException.
        /// </summary>
        public string ConvertByteToString(byte[] buffer)
        {
            var data = new StringBuilder();

            foreach (var b in buffer)
            {
                data.Append(string.Format(" {0:X2}", b));
            }
            return data.ToString();
        }

        /// <summary>
        /// Keeps bits 0–7, so 0x1234 gives 0x34 and -1 gives 0xFF.
        /// </summary>
        public byte LowByte(long value)
        {
            return (byte)(value & 0xFF);
        }

        /// <summary>
        /// Shifts right by 8 and masks, so 0x1234 gives 0x12.
        /// </summary>
        public byte SecondByte(long value)
        {
            return (byte)((value >> 8) & 0xFF);
        }

        /// <summary>
        /// Each byte is written as two hex digits and a trailing space after startText, so {0x0A,
        /// 0xFF} logs "start0A FF ". A null buffer logs startText alone.
        /// </summary>
        public void WriteBufferToLogFile(string startText, byte[] buffer)
        {
            var builder = new StringBuilder();
            builder.Append(startText);

            if (buffer != null)
                foreach (var entry in buffer)
                    builder.Append(string.Format("{0:X2} ", entry));

            Logger.Info(builder.ToString());
        }

        /// <summary>
        /// Same layout as the byte overload, but each ushort uses four hex digits, so 0x00AB
        /// becomes "00AB ".
        /// </summary>
        public void WriteBufferToLogFile(string startText, ushort[] buffer)
        {
            var builder = new StringBuilder();
            builder.Append(startText);

            if (buffer != null)
                foreach (var entry in buffer)
                    builder.Append(string.Format("{0:X4} ", entry));

            Logger.Info(builder.ToString());
        }

        public void GetDataBuffers(ref List<ushort[]> pic16FDataBytes, IList<MemoryRange> memoryRanges, bool hasTwoConfigRegisters)
        {
        }

        public string CalculateChecksum(ref List<ushort[]> pic16FDataBytes, bool hasTwoConfigRegisters)
        {
            return 0.ToString("X8");
        }

    }
}
