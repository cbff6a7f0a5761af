/*
 * Drives a soft processor through a mailbox of 32-bit words reached through the injected API. Each
 * operation fills parameter words, writes a command code into the command word, then polls the
 * command word until the firmware clears it and the status word until it reaches a final value.
 * The commands cover interface setup, DMA read, write and verify of a block, and fetching UART
 * logs that the firmware leaves in DRAM. The write and verify calls only start their operation,
 * and WaitBlockDma does the polling and builds the pass or failure report for them.
 */
using AlgoBase;
using AlgoPhy;
using System;
using System.Text;
using System.Threading;

namespace VallaLia
{
    public class SolveVio : IMicroBlaze

    {
        /// <summary>
        /// Static, so one logger is shared by every instance.
        /// </summary>
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Byte offsets of the mailbox words, four apart. They are the second argument of
        /// MBWriteMemory and the only argument of MBReadMemory.
        /// </summary>
        public class MbRegister
        {
            public const uint MB_STATUS_WORD = 0x0;
            public const uint MB_COMMAND_WORD = 0x4;
            public const uint MB_DATA_LENGTH = 0x8;
            public const uint MB_ADDRESS = 0xC;
            public const uint MB_DATA = 0x10;
            public const uint MB_SPEED_PARAM = 0x14;
            public const uint MB_PARAM_A = 0x18;
            public const uint MB_PARAM_B = 0x1C;
            public const uint MB_PARAM_C = 0x20;
            public const uint MB_PARAM_D = 0x24;
            public const uint MB_PARAM_E = 0x28;
            public const uint MB_PARAM_F = 0x2C;
            public const uint MB_DATA_ONE = 0x30;
            public const uint MB_DATA_TWO = 0x34;
            public const uint MB_INTERFACE_CMD_LENGTH = 0x38;
            public const uint MB_INTERFACE_DATA_LENGTH = 0x3C;
            public const uint MB_INTERFACE_DATA_MSB_FIRST = 0x40;
            public const uint MB_READ_CMD = 0x44;
            public const uint MB_LOAD_CMD = 0x48;
            public const uint MB_PROGRAM_CMD = 0x4C;
            public const uint MB_ADDRESS_INC_CMD = 0x50;
            public const uint MB_ADDRESS_RESET_CMD = 0x54;
            public const uint MB_PAGE_SIZE = 0x58;
            public const uint MB_DATA_MASK = 0x5C;
            public const uint MB_PROGRAMMING_DELAY = 0x60;
            public const uint MB_COMMAND_DELAY = 0x64;

            public const uint HS_CODE1 = 0x120055AA;
            public const uint HS_CODE2 = 0x6700AA55;
        }

        /// <summary>
        /// Codes written into MB_COMMAND_WORD to start a firmware operation.
        /// </summary>
        public class MbCommands
        {
            public const uint INIT = 0x00000001;

            public const uint READ_DMA = 0x00000010;
            public const uint WRITE_DMA = 0x00000011;
            public const uint VERIFY_DMA = 0x00000012;

            public const uint GET_UART_PROG_LOG = 0x00000030;
            public const uint GET_UART_VERIFY_LOG = 0x00000031;
        }


        /// <summary>
        /// Every register and DRAM access in this class goes through this object, which is set once
        /// by the constructor.
        /// </summary>
        private readonly VhdlMB3_V03Api _api;

        public SolveVio(VhdlMB3_V03Api api)
        {
            _api = api;
        }


        #region IMicroBlaze implementation

        /// <summary>
        /// Returns the firmware image embedded as a resource and logs its length in hex.
        /// </summary>
        public byte[] GetByteCode()
        {

            byte[] data = Properties.Resources.VitisUartDesignRtcR8A;
            Logger.Info("GetByteCode: MBProgram has len:{0:X} ", data.Length);
            return data;
        }

        /// <summary>
        /// First phase: reads the command word up to timeout times with 1 ms sleeps, waiting for 0.
        /// If it never clears, that nonzero command value is returned and status is never read.
        /// Second phase: polls status up to 1000 times until it is 0 or 1. For example, a status
        /// stuck at 2 returns 2 after 1000 reads.
        /// </summary>
        public uint WaitCommandExecution(int timeout = 100)

        {
            uint status = 1;

            for (int i = 0; i < timeout; i++)
            {
                status = _api.MBReadMemory(MbRegister.MB_COMMAND_WORD);
                if (status == 0)
                    break;
                Thread.Sleep(1);
            }

            if (status != 0)
                return status;

            for (int i = 0; i < 1000; i++)
            {
                status = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (status == 0x0 || status == 0x1)
                    break;
                Thread.Sleep(1);
            }
            return status;
        }


        /// <summary>
        /// PARAM_A carries the byte count and PARAM_B the delay. After the command, PARAM_B is read
        /// back as the received count, so the firmware replaces the delay there. The returned
        /// string always has bytecount characters from DRAM offset 0x100000, whatever recbytes
        /// says.
        /// </summary>
        public uint Get_Uart_Prog_Log(uint bytecount, out uint recbytes, out string logstr, uint maxdelay)
        {

            _api.MBWriteMemory(bytecount, MbRegister.MB_PARAM_A);

            _api.MBWriteMemory(maxdelay, MbRegister.MB_PARAM_B);

            _api.MBWriteMemory(MbCommands.GET_UART_PROG_LOG, MbRegister.MB_COMMAND_WORD);


            uint status = WaitCommandExecution();
            // Waits up to maxdelay polls of about 1 ms for status 0. With maxdelay 0 the loop is
            // skipped, and the result of WaitCommandExecution is returned.
            for (int i = 0; i < maxdelay; i++)
            {
                status = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (status == 0x0)
                    break;
                Thread.Sleep(1);
            }


            recbytes = _api.MBReadMemory(MbRegister.MB_PARAM_B);


            byte[] retdata = _api.MBReadDRAM(0x100000, (int)bytecount);


            // ASCII decoding turns any byte above 0x7F into '?'.
            logstr = System.Text.Encoding.ASCII.GetString(retdata);

            return status;
        }

        /// <summary>
        /// Same sequence as Get_Uart_Prog_Log but with the verify-log command. It reads the same
        /// DRAM offset, so both logs come back through one buffer.
        /// </summary>
        public uint Get_Uart_Verify_Log(uint bytecount, out uint recbytes, out string logstr, uint maxdelay)
        {

            _api.MBWriteMemory(bytecount, MbRegister.MB_PARAM_A);

            _api.MBWriteMemory(maxdelay, MbRegister.MB_PARAM_B);

            _api.MBWriteMemory(MbCommands.GET_UART_VERIFY_LOG, MbRegister.MB_COMMAND_WORD);


            uint status = WaitCommandExecution();
            for (int i = 0; i < maxdelay; i++)
            {
                status = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (status == 0x0)
                    break;
                Thread.Sleep(1);
            }


            recbytes = _api.MBReadMemory(MbRegister.MB_PARAM_B);


            byte[] retdata = _api.MBReadDRAM(0x100000, (int)bytecount);


            logstr = System.Text.Encoding.ASCII.GetString(retdata);

            return status;
        }

        public bool SetupInterface(bool dataMsbFirst)
        {


            uint isMsbFirst = dataMsbFirst ? 1u : 0u;
            // 1 selects most-significant-bit-first data and 0 the reverse. The command delay is
            // cleared before INIT so the firmware starts with no delay.
            _api.MBWriteMemory(isMsbFirst, MbRegister.MB_INTERFACE_DATA_MSB_FIRST);

            _api.MBWriteMemory(0, MbRegister.MB_COMMAND_DELAY);

            _api.MBWriteMemory(MbCommands.INIT, MbRegister.MB_COMMAND_WORD);


            uint status = WaitCommandExecution();

            for (int i = 0; i < 1000; i++)
            {
                status = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (status == 0x0)
                    break;
                Thread.Sleep(1);
            }
            Logger.Info("Serial --- Init Interface - Status:{0:X} ", status);


            // Returns true only when status is still nonzero after up to 1000 polls. A status of 0
            // yields false.
            return (status != 0x0);
        }

        public MbApiResponse ReadBlockDma(uint startAddress, int length, byte[] data, 
            uint datafileSize, uint datafileCrc)
        {
            uint status = 0x0;
            MbApiResponse apiResp = new MbApiResponse
            {
                Fail = false,
                ResponseString = "Read operation in progress"
            };
            // Clears the result words before the command, so that values from an earlier operation
            // are not read as this one's results.
            _api.MBWriteMemory(0, MbRegister.MB_DATA_ONE);
            _api.MBWriteMemory(0, MbRegister.MB_DATA_TWO);
            _api.MBWriteMemory(0, MbRegister.MB_PARAM_E);
            _api.MBWriteMemory(0, MbRegister.MB_PARAM_F);

            _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS);

            _api.MBWriteMemory((uint)length, MbRegister.MB_DATA_LENGTH);

            _api.MBWriteMemory(datafileSize, MbRegister.MB_PARAM_A);

            _api.MBWriteMemory(datafileCrc, MbRegister.MB_PARAM_B);

            _api.MBWriteMemory(MbCommands.READ_DMA, MbRegister.MB_COMMAND_WORD);


            // The host side of the transfer starts only after the command is posted, and fills
            // data with length bytes.
            _api.StartReadDmaTransfer(data, length);

            // Polls up to 10000 times with no sleep, logging every read. The time limit therefore
            // depends on register access speed, not on a clock.
            for (int i = 0; i < 10000; i++)
            {
                status = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                Logger.Info(" Read Block w Dma - Status Value: {0:X8} ", status);
                if (status == 0x0)
                {
                    apiResp.ResponseString = "pass";
                    apiResp.Fail = false;
                    break;
                }
            }

            // After the loop, the last status read decides the result. Any nonzero value becomes a
            // failure message carrying that value in hex.
            if (status != 0)
            {
                apiResp.ResponseString = string.Format("Read Fail - Value:0x{0:X}", status);
                apiResp.Fail = true;
            }
            return apiResp;
        }

        /// <summary>
        /// Posts the address and length and waits for the command word to clear. The
        /// WaitCommandExecution result is discarded, so the response always reports no failure.
        /// Completion must be checked with WaitBlockDma.
        /// </summary>
        public MbApiResponse StartWriteBlockDma(uint startAddress, uint length)
        {
            MbApiResponse apiResp = new MbApiResponse
            {
                Fail = false,
                ResponseString = "Program operation in progress"
            };


            _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS);

            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);

            _api.MBWriteMemory(MbCommands.WRITE_DMA, MbRegister.MB_COMMAND_WORD);


            WaitCommandExecution();

            return apiResp;
        }

        public MbApiResponse StartVerifyBlockDma(uint startAddress, uint length)
        {
            MbApiResponse apiResp = new MbApiResponse
            {
                Fail = false,
                ResponseString = "Verify operation in progress"
            };

            // Presets both words to one fixed pattern. WaitBlockDma reports these words as
            // received data and address on failure, so the pattern shows up there unless the
            // firmware overwrites it.
            _api.MBWriteMemory(0xCCCCCCCC, MbRegister.MB_DATA_ONE);
            _api.MBWriteMemory(0xCCCCCCCC, MbRegister.MB_DATA_TWO);

            _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS);

            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH);

            _api.MBWriteMemory(MbCommands.VERIFY_DMA, MbRegister.MB_COMMAND_WORD);


            // Waits a fixed 100 ms instead of polling the command word. The returned response
            // always reports no failure.
            Thread.Sleep(100);

            return apiResp;
        }

        /// <summary>
        /// Polls status up to 1000 times with 10 ms sleeps, about ten seconds in all. The initial
        /// Fail value is always overwritten: status 0 gives "pass". Any other final status builds a
        /// message from DATA_ONE as received data, DATA_TWO as address and PARAM_A as sent data.
        /// </summary>
        public MbApiResponse WaitBlockDma(uint startAddress, uint length)
        {
            uint status = 0x0;
            MbApiResponse apiResp = new MbApiResponse
            {
                Fail = true,
                ResponseString = "DMA Operation in Progress"
            };

            for (int i = 0; i < 1000; i++)
            {
                status = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (status == 0x0)
                {
                    apiResp.ResponseString = "pass";
                    apiResp.Fail = false;
                    break;
                }

                Thread.Sleep(10);
            }

            if (status != 0)
            {
                uint rx = _api.MBReadMemory(MbRegister.MB_DATA_ONE);
                uint addr = _api.MBReadMemory(MbRegister.MB_DATA_TWO);
                uint tx = _api.MBReadMemory(MbRegister.MB_PARAM_A);
                apiResp.ResponseString = $" WaitBlockDMA Failed at {addr:X}: Rx: 0x{rx:X8}, Tx: 0x{tx:X8}, status: 0x{status:X8} ";
                apiResp.Fail = true;
            }
            return apiResp;
        }

        #endregion

    }
}
