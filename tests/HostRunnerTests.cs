using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlgoPhy;
using Example;
using VallaLia;
using Xunit;

namespace AlgoRtcR8A.Tests
{
    public class HostRunnerTests : IDisposable
    {
        private readonly List<string> _files = new List<string>();

        public void Dispose()
        {
            // xUnit builds a new instance for each test and disposes it afterwards, so each test
            // deletes only its own temp files.
            _files.ForEach(File.Delete);
        }

        private string FileOf(params byte[] bytes)
        {
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, bytes);
            _files.Add(path);
            return path;
        }

        [Fact]
        public void ProgrammingBothRegionsPassesAndBurnsTheKeyIntoTheOtp()
        {
            var api = new VhdlMB3_V03Api();
            var key = new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55 };
            var output = new StringWriter();

            // Region 1 passes here only because region 0 is programmed first on the same device.
            // The blank-chip test shows the boot image failing on its own.
            Assert.Equal(0, Program.Run(api, new[] { FileOf(key), FileOf(0xB0, 0x07) }, output));

            Assert.Contains("Programming: PASS", output.ToString());
            var otp = new byte[key.Length];
            // A fresh SolveVio on the same api reads the OTP directly, without going through the
            // algorithm.
            Assert.False(new SolveVio(api).ReadBlockDma(0, otp.Length, otp, 0, 0).Fail);
            Assert.Equal(key, otp);
        }

        [Fact]
        public void BootImageOnABlankChipFailsNamingBootOk()
        {
            var output = new StringWriter();

            Assert.Equal(1, Program.Run(new VhdlMB3_V03Api(), new[] { "-", FileOf(0xB0, 0x07) }, output));

            Assert.Contains("Programming: WriteFail: DUT 1 failed to find log: Boot OK", output.ToString());
        }

        [Fact]
        public void VerifyAgainstOtherDataFailsNamingTheAddressAndBothWords()
        {
            var api = new VhdlMB3_V03Api();
            // Both runs share one api, so the second run programs over what the first one burned.
            // The failure names offset 8 with the word read and the word sent.
            Assert.Equal(0, Program.Run(api, new[] { FileOf(0, 0, 0, 0, 0, 0, 0, 0, 0x0F), "-" }, new StringWriter()));
            var output = new StringWriter();

            Assert.Equal(1, Program.Run(api, new[] { FileOf(0, 0, 0, 0, 0, 0, 0, 0, 0xF0), "-" }, output));

            Assert.Contains("Programming: VerifyCompleteFail:  WaitBlockDMA Failed at 8: Rx: 0xFFFFFFFF, Tx: 0xFFFFFFF0",
                output.ToString());
        }

        [Fact]
        public void ReadFlowChecksTheIdAndReadsButNeedsARegion()
        {
            var api = new VhdlMB3_V03Api();
            var output = new StringWriter();
            var none = new StringWriter();

            Assert.Equal(0, Program.Run(api, new[] { FileOf(0x11), "-" }, output));
            // A fresh api with no region enabled passes Programming on the ID check alone, so the
            // exit code of 1 comes from the Read flow.
            Assert.Equal(1, Program.Run(new VhdlMB3_V03Api(), new[] { "-", "-" }, none));

            Assert.Contains("Read: PASS", output.ToString());
            // Programming and Read each run the ID check once and set up the UART twice, which
            // gives 4.
            Assert.Equal(4, api.Trace.Count(line => line == "UART 921600 EX8 EX7"));
            Assert.Contains("Read: DriverInternalError: ConstructOperationQueue has been called without a region enabled.",
                none.ToString());
        }
    }
}
