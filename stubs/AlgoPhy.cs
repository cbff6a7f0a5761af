// Stand-in for the programming host's AlgoPhy assembly and the hardware behind it, which can't be
// had here: the programmer's FPGA with its MicroBlaze helper and the chip on the socket, held in
// memory, with only the members that the project and the example host call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AlgoPhy
{
    public interface IAlgoFpgaApi
    {
    }

    public enum MBControlE
    {
        ADAPTER
    }

    public class MbApiResponse
    {
        public bool Fail { get; set; }
        public string ResponseString { get; set; }
    }

    public interface IMicroBlaze
    {
        byte[] GetByteCode();
    }

    public static class MicroBlazeHandler
    {
        public static void LoadByteCode(IMicroBlaze microBlaze, VhdlMB3_V03Api api)
        {
            api.LoadByteCode(microBlaze.GetByteCode());
        }
    }

    /// <summary>
    /// The programmer's FPGA, its MicroBlaze helper and the chip on the socket. The helper carries
    /// out each command written to its command word; the chip burns what reaches it at 0 into its
    /// OTP and boots what reaches it at 0x100000, printing what it did.
    /// </summary>
    public class VhdlMB3_V03Api : IAlgoFpgaApi
    {
        // The helper's registers, commands and answers: the protocol that SolveVio speaks.
        private const uint StatusWord = 0x0;
        private const uint CommandWord = 0x4;
        private const uint Address = 0xC;
        private const uint ParamA = 0x18;
        private const uint ParamB = 0x1C;
        private const uint DataOne = 0x30;
        private const uint DataTwo = 0x34;
        private const uint StartedAnswer = 0x12050baa;
        private const uint HandshakeCommand = 0x0F;
        private const uint HandshakeAnswer = 0x67090055;
        private const uint Init = 0x01;
        private const uint ReadDma = 0x10;
        private const uint WriteDma = 0x11;
        private const uint VerifyDma = 0x12;
        private const uint GetUartProgLog = 0x30;
        private const uint GetUartVerifyLog = 0x31;
        private const uint Waiting = 1;
        private const uint Mismatch = 2;
        private const uint LogNotFound = 3;

        // The DRAM address the helper copies the chip's log to, and the chip's boot address.
        private const uint LogAddress = 0x100000;
        private const uint BootAddress = 0x100000;

        private readonly Dictionary<uint, uint> _registers = new Dictionary<uint, uint>();
        private readonly Dictionary<uint, byte> _dram = new Dictionary<uint, byte>();
        private readonly StringBuilder _printed = new StringBuilder();
        private bool _running;
        private bool _powered;
        private uint _pendingTransfer;
        private byte[] _otp;
        private byte[] _bootImage;

        /// <summary>
        /// One line for each pin, supply and set-up call, in call order.
        /// </summary>
        public List<string> Trace { get; } = new List<string>();

        public void SetPin(string pin, bool high) => Trace.Add($"{pin}={(high ? 1 : 0)}");

        public void VppPowerUp() => Trace.Add("Vpp on");

        public void VioPowerUp(float volts) => Trace.Add(string.Create(CultureInfo.InvariantCulture, $"Vio on {volts}V"));

        public void VccPowerUp(float volts)
        {
            _powered = true;
            Trace.Add(string.Create(CultureInfo.InvariantCulture, $"Vcc on {volts}V"));
        }

        public void VppPowerDown() => Trace.Add("Vpp off");

        public void VioPowerDown() => Trace.Add("Vio off");

        public void VccPowerDown()
        {
            _powered = false;
            _printed.Clear();
            Trace.Add("Vcc off");
        }

        public void MBControl(MBControlE control, bool on) => Trace.Add($"{control}={(on ? 1 : 0)}");

        public void UART_Setup(int baudRate, uint mode, string rxPin, string txPin) => Trace.Add($"UART {baudRate} {rxPin} {txPin}");

        /// <summary>
        /// A non-empty bytecode starts the helper with its registers cleared.
        /// </summary>
        public void LoadByteCode(byte[] byteCode)
        {
            _registers.Clear();
            _running = byteCode.Length > 0;
            if (_running)
                _registers[StatusWord] = StartedAnswer;
        }

        public void MBWriteMemory(uint value, uint address, bool flag = false)
        {
            if (!_running)
                return;

            _registers[address] = value;
            if (address == CommandWord)
                Execute(value);
        }

        public uint MBReadMemory(uint address, bool flag = false)
        {
            return _registers.GetValueOrDefault(address);
        }

        public byte[] MBReadDRAM(uint address, int length)
        {
            return Enumerable.Range(0, length).Select(i => _dram.GetValueOrDefault(address + (uint)i)).ToArray();
        }

        /// <summary>
        /// The host's transfer for WRITE_DMA and VERIFY_DMA.
        /// </summary>
        public void StartWriteDmaTransfer(byte[] data, int length)
        {
            var address = MBReadMemory(Address);
            if (_pendingTransfer == WriteDma)
            {
                if (_powered && address == 0)
                    Burn(data, length);
                else if (_powered && address == BootAddress)
                    Boot(data, length);
                Finish(0);
            }
            else if (_pendingTransfer == VerifyDma)
            {
                Finish(Compare(data, length, address));
            }
        }

        /// <summary>
        /// The host's transfer for READ_DMA.
        /// </summary>
        public void StartReadDmaTransfer(byte[] data, int length)
        {
            if (_pendingTransfer != ReadDma)
                return;

            Array.Copy(Held(MBReadMemory(Address), length), data, length);
            Finish(0);
        }

        private void Execute(uint command)
        {
            _registers[CommandWord] = 0;
            _pendingTransfer = command;
            switch (command)
            {
                case HandshakeCommand:
                    _registers[StatusWord] = HandshakeAnswer;
                    break;
                case Init:
                    _registers[StatusWord] = 0;
                    break;
                case ReadDma:
                case WriteDma:
                case VerifyDma:
                    _registers[StatusWord] = Waiting;
                    break;
                case GetUartProgLog:
                    _registers[StatusWord] = CopyLog("OTP Writing OK");
                    break;
                case GetUartVerifyLog:
                    _registers[StatusWord] = CopyLog("Boot OK");
                    break;
            }
        }

        private void Finish(uint status)
        {
            _registers[StatusWord] = status;
            _pendingTransfer = 0;
        }

        /// <summary>
        /// Copies at most PARAM_A bytes of what the chip printed to DRAM, zero-filled to PARAM_A.
        /// </summary>
        private uint CopyLog(string expected)
        {
            var limit = (int)MBReadMemory(ParamA);
            var text = _printed.ToString();
            text = text.Substring(0, Math.Min(text.Length, limit));
            var buffer = new byte[limit];
            var count = Encoding.ASCII.GetBytes(text, 0, text.Length, buffer, 0);
            for (var i = 0; i < limit; i++)
                _dram[LogAddress + (uint)i] = buffer[i];

            _registers[ParamB] = (uint)count;
            return text.Contains(expected) ? 0 : LogNotFound;
        }

        /// <summary>
        /// OTP fuses only ever go from 0 to 1, so a second burn adds its bits to the first.
        /// </summary>
        private void Burn(byte[] data, int length)
        {
            Array.Resize(ref _otp, Math.Max(_otp?.Length ?? 0, length));
            for (var i = 0; i < length; i++)
                _otp[i] |= data[i];
            _printed.Append("OTP Writing OK\r\n");
        }

        private void Boot(byte[] data, int length)
        {
            _bootImage = data.Take(length).ToArray();
            _printed.Append(_otp != null ? "Boot OK\r\n" : "Boot NG\r\n");
        }

        private uint Compare(byte[] expected, int length, uint address)
        {
            var held = Held(address, length);
            for (var i = 0; i + 4 <= length; i += 4)
            {
                var sent = BitConverter.ToUInt32(expected, i);
                var received = BitConverter.ToUInt32(held, i);
                if (sent != received)
                {
                    _registers[DataOne] = received;
                    _registers[DataTwo] = address + (uint)i;
                    _registers[ParamA] = sent;
                    return Mismatch;
                }
            }
            return 0;
        }

        /// <summary>
        /// What the chip holds at an address: its OTP at 0, the booted image at 0x100000.
        /// </summary>
        private byte[] Held(uint address, int length)
        {
            var block = address == 0 ? _otp : address == BootAddress ? _bootImage : null;
            var bytes = new byte[length];
            if (block != null)
                Array.Copy(block, bytes, Math.Min(length, block.Length));
            return bytes;
        }
    }
}
