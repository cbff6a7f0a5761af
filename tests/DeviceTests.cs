using System.Linq;
using AlgoFoundation;
using AlgoPhy;
using ViperExceptions;
using Xunit;
using static AlgoRtcR8A.Tests.AlgoR8ATests;

namespace AlgoRtcR8A.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void PowerUpRaisesVppVioVccInTurnAndPowerDownDropsThemInReverse()
        {
            var api = new VhdlMB3_V03Api();
            var algo = NewAlgo(api);

            ((IRun)algo.PowerUp).Run();
            // The trace is copied before Clear, because down reads api.Trace itself.
            var up = api.Trace.ToList();
            api.Trace.Clear();
            ((IRun)algo.PowerDown).Run();
            var down = api.Trace;

            Assert.Equal("ADAPTER=1", up[0]);
            Assert.Equal(new[] { "Vpp on", "Vio on 3.3V", "Vcc on 1.8V" }, up.Where(line => line.StartsWith("V")));
            // EX1 goes high only after Vcc is up, and the next assertion checks that it drops
            // before Vcc goes off.
            Assert.True(up.IndexOf("EX1=1") > up.IndexOf("Vcc on 1.8V"));
            Assert.Equal(new[] { "Vcc off", "Vio off", "Vpp off" }, down.Where(line => line.StartsWith("V")));
            Assert.True(down.IndexOf("EX1=0") < down.IndexOf("Vcc off"));
            // Every EX line raised at power-up must be lowered before Vio goes off.
            Assert.All(up.Where(line => line.StartsWith("EX") && line.EndsWith("=1")),
                line => Assert.Contains(line.Replace("=1", "=0"), down.TakeWhile(step => step != "Vio off")));
        }

        [Fact]
        public void IdCheckStartsTheHelperThroughBothHandshakesThenSetsUpTheUart()
        {
            var api = new VhdlMB3_V03Api();
            var algo = NewAlgo(api);

            ((IRun)algo.PreRegionOperations[0]).Run();

            Assert.Equal(0x67090055u, api.MBReadMemory(0x0));
            // The UART is set up once for each handshake, with EX7 raised between them.
            Assert.Equal(new[] { "UART 921600 EX8 EX7", "EX7=1", "UART 921600 EX8 EX7" }, api.Trace);
        }

        [Fact]
        public void HandshakeWithoutBytecodeLoadedThrows()
        {
            var algo = NewAlgo(new VhdlMB3_V03Api());

            // The ID check has not run on this device, so the start-up handshake finds nothing to
            // talk to.
            var error = Assert.Throws<ViperException>(() => algo.R8AData.HandshakeWithMbCodeAtStartup());

            Assert.Equal(ErrorCodes.DriverInternalError, error.ErrorCode);
            Assert.Contains("did not start up", error.Message);
        }

        [Fact]
        public void ReadBlockDmaGivesBackWhatTheChipHolds()
        {
            var api = new VhdlMB3_V03Api();
            var algo = NewAlgo(api);
            ((IRun)algo.PowerUp).Run();
            ((IRun)algo.PreRegionOperations[0]).Run();
            var solveVio = algo.R8AParameters.SolveVio;
            var key = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
            // The write has to be waited on before the read, or the read could come back before
            // the block lands.
            solveVio.StartWriteBlockDma(0, (uint)key.Length);
            api.StartWriteDmaTransfer(key, key.Length);
            Assert.False(solveVio.WaitBlockDma(0, (uint)key.Length).Fail);

            var read = new byte[key.Length];
            var response = solveVio.ReadBlockDma(0, read.Length, read, 0, 0);

            Assert.False(response.Fail);
            Assert.Equal(key, read);
        }

        [Fact]
        public void SetupInterfaceSetsTheBitOrderAndReportsASuccessfulInitAsFalse()
        {
            var api = new VhdlMB3_V03Api();
            var algo = NewAlgo(api);
            ((IRun)algo.PreRegionOperations[0]).Run();

            // SetupInterface returns false after a successful init, and the bit order flag shows
            // up as 1 at address 0x40.
            Assert.False(algo.R8AParameters.SolveVio.SetupInterface(true));
            Assert.Equal(1u, api.MBReadMemory(0x40));
        }
    }
}
