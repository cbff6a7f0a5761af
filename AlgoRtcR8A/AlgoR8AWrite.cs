/*
 * Programs a DUT and then runs a second pass that reads back a verify log, choosing the pass from
 * each slice's byte address. A slice at byte 0 starts a write DMA, and a slice at 0x100000 starts
 * the same DMA call but is logged as verify. EndWrite waits on the DMA using the offset stored by
 * BeginRange. It then fetches a UART log, prints it line by line under a lock shared by all
 * instances, and throws WriteFail if the log call returned nonzero.
 */
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using AlgoPhy;
using VallaLia;
using DataIO.Logger;
using System;
using System.Threading;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using ViperExceptions;

namespace AlgoRtcR8A
{
	[Serializable]
	public class AlgoR8AWrite : IConsumeDataV3
	{
		private readonly Stopwatch _timer;
		private AlgoR8AParameters  _params;

		private IAlgoFpgaApi _api  = null;

		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
		private uint _startOffset;
		private bool _enabled = true;

		/// <summary>
		/// This is static, so all instances share this one lock around their UART log dumps.
		/// </summary>
		private static Mutex _mutLogger = new Mutex();

		public AlgoR8AWrite(IAlgoFpgaApi api, AlgoR8AParameters parameters, long writePageSize)
		{
			_params = parameters;
			_api    = api;
			_timer  = new Stopwatch();
			SliceSize = writePageSize;
		}

		public long SliceSize { get; set; }

		public bool Optional => true;

		public bool Enabled
		{
			get { return _enabled; }
			set { _enabled = value; }
		}

		public string Name
		{
			get { return "Program"; }
		}

		public bool ModifiesDevice => true;

		public bool RunSerial => false;

		/// <summary>
		/// Wrapping byte sum of the first len bytes: 0x80 plus 0x90 gives 0x10.
		/// </summary>
		public byte CalculateCS(byte[] dat, int len)
		{
			byte cs = 0;

			for (int i = 0; i < len; i++)
			{
				cs += dat[i];
			}
			return cs;
		}

		public void BeginWrite(IMultiSlice slice)
		{
			Logger.Info("***DUT{0} BeginWrite - SliceLength:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X}, BufferSize:{4:X} ",
				_params.DutId, slice.Length, slice.NumberOfSlices, slice.SliceOffset, slice.Data.Length);

			// Both operands are cast to uint before the multiply, so the product wraps at 32 bits.
			// SliceOffset 0x100 with SliceSize 0x1000 gives 0x100000, which takes the second
			// branch.
			uint offset = (uint)slice.SliceOffset * (uint)SliceSize;
			// Only offsets 0 and 0x100000 start a DMA. A slice at any other address passes through
			// with no DMA, and EndWrite skips it too.
			if (offset == 0x0)
			{
				// Write the block at the given address.
				MbApiResponse response = _params.SolveVio.StartWriteBlockDma(offset,
					(uint)slice.Length);
				if (response.Fail)
				{
					throw new ViperException(ErrorCodes.WriteFail, response.ResponseString);
				}
			}
			else if (offset == 0x100000)
			{
				// Both branches call StartWriteBlockDma in the same way. They differ only in the
				// log text and in the EndWrite branch that pairs with them.
				Logger.Info("***DUT{0} BeginVerify - SliceLength:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X}, BufferSize:{4:X} ",
					_params.DutId, slice.Length, slice.NumberOfSlices, slice.SliceOffset, slice.Data.Length);

				// Verify the block at the given address.
				MbApiResponse response = _params.SolveVio.StartWriteBlockDma(offset,
					(uint)slice.Length);
				if (response.Fail)
				{
					throw new ViperException(ErrorCodes.WriteFail, response.ResponseString);
				}
			}
		}

		public void EndWrite(IMultiSlice slice)
		{
			// Recomputes the address from BeginWrite so the wait and the log fetch match the
			// branch that started the DMA.
			uint offset = (uint)slice.SliceOffset * (uint)SliceSize;
			if (offset == 0x0)
			{
				Logger.Info("***DUT{0} Write, {1:X}", _params.DutId, slice.Length);

				MbApiResponse response = _params.SolveVio.WaitBlockDma(
					_startOffset,
					(uint)slice.Length);
				if (response.Fail)
				{
					throw new ViperException(ErrorCodes.WriteFail, response.ResponseString);
				}

				// Get the log after writing
				string logstring          = "";
				uint   getting_uart_bytes = 0;
				string expected_log = "OTP Writing OK";
				uint   result = _params.SolveVio.Get_Uart_Prog_Log(2048, out getting_uart_bytes, out logstring, 21000);


				// Splits on CRLF, CR or LF and drops empty entries, so blank lines and trailing
				// breaks print nothing.
				string[] log_lines = logstring.Split(new[] { "\r\n", "\r", "\n" },
					StringSplitOptions.RemoveEmptyEntries);

				// Print sequentially and don't interleave with others that log simultaneously
				_mutLogger.WaitOne();
				foreach (string line in log_lines) { 
				
					Logger.Info("DUT{0}: {1}",
							  _params.DutId, line);
				
				}
				_mutLogger.ReleaseMutex();

				// The log is printed before this check, so a failing DUT still leaves its UART
				// output in the log. The message gives the byte count and the status in hex.
				if (result != 0)
				{
					throw new ViperException(ErrorCodes.WriteFail,
						$"DUT { _params.DutId } failed to find log: {  expected_log }, received bytes: { getting_uart_bytes }, return status: 0x{ result:X}");
				}
			}
			else if (offset == 0x100000)
			{
				Logger.Info("***DUT{0} Verify, {1:X}", _params.DutId, slice.Length);

				MbApiResponse response = _params.SolveVio.WaitBlockDma(
					_startOffset,
					(uint)slice.Length);
				if (response.Fail)
				{
					throw new ViperException(ErrorCodes.WriteFail, response.ResponseString);
				}

				// Get the log after verifying
				string logstring          = "";
				uint   getting_uart_bytes = 0;
				string expected_log       = "Boot OK";
				// Follows the write branch, but uses the verify log call and a smaller final
				// argument. A failure still raises WriteFail.
				uint   result = _params.SolveVio.Get_Uart_Verify_Log(2048, out getting_uart_bytes, out logstring, 5000);

				string[] log_lines = logstring.Split(new[] { "\r\n", "\r", "\n" },
					StringSplitOptions.RemoveEmptyEntries);

				// Print sequentially and don't interleave with others that log simultaneously
				_mutLogger.WaitOne();
				foreach (string line in log_lines)
				{

					Logger.Info("DUT{0}: {1}",
							  _params.DutId, line);

				}
				_mutLogger.ReleaseMutex();

				if (result != 0)
				{
					throw new ViperException(ErrorCodes.WriteFail,
						$"DUT { _params.DutId } failed to find log: {  expected_log }, received bytes: { getting_uart_bytes }, return status: 0x{ result:X}");
				}
			}
		}

		public void BeginRange(IMemoryRegion region, long startSliceIndex)
		{
			Logger.Info("***DUT{0} BeginRange {1:X4}, SliceIndex={2:X4}, region.SliceSizeBytes={3:X4}",
				_params.DutId, region.Name, startSliceIndex, region.SliceSizeBytes);

			// Byte offset of the range start, which both EndWrite branches pass to WaitBlockDma.
			_startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
		}

		public void EndRange(int[] rangeCrcs)
		{
		}

		public void EndRange()
		{
		}

		/// <summary>
		/// Always returns false and adds no errors, unlike the verify consumer, which returns true.
		/// </summary>
		public bool Validate(System.Collections.ObjectModel.Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
		{ return false; }

		public virtual bool Test(Collection<DriverValidationError> errors)
		{
			return false;
		}
		public string Get(string msg) { return null; }
		public string Put(string cmd) { return null; }
	}
}
