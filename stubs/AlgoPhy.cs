// Stand-in for the programming host's AlgoPhy assembly and the hardware behind it, which can't be
// had here: the programmer's FPGA api, with only the members that the project calls.
using System.Collections.Generic;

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
        }
    }

    public class VhdlMB3_V03Api : IAlgoFpgaApi
    {
        public void SetPin(string pin, bool high) { }
        public void VppPowerUp() { }
        public void VioPowerUp(float volts) { }
        public void VccPowerUp(float volts) { }
        public void VppPowerDown() { }
        public void VioPowerDown() { }
        public void VccPowerDown() { }
        public void MBControl(MBControlE control, bool on) { }
        public void UART_Setup(int baudRate, uint mode, string rxPin, string txPin) { }
        public void MBWriteMemory(uint value, uint address, bool x = false) { }
        public uint MBReadMemory(uint address, bool x = false) { return 0; }
        public byte[] MBReadDRAM(uint address, int length) { return new byte[length]; }
        public void StartReadDmaTransfer(byte[] data, int length) { }
    }
}
